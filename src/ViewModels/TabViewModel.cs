/*
 * Exposes one Tab model to a tab view. Title, Content and Modified pass straight through to the
 * model, and the model's change notifications for them are forwarded. TabText is derived and is
 * re-raised with each of those changes, so the header updates both on edits and on changes to the
 * saved state.
 */
using Livet;
using Livet.Commands;
using Livet.Messaging;
using System.Linq.Expressions;
using System.Reactive.Linq;
using Belvetra.FutonWriter.Models;

namespace Belvetra.FutonWriter.ViewModels
{
    public class TabViewModel : ViewModel
    {
        public TabViewModel(Tab model)
        {
            this.Model = model;
            model.BindNotifyChanged(this, (sender, e) =>
                {
                    // Other model properties, such as Entry, are not forwarded.
                    switch (e.PropertyName)
                    {
                        case "Title":
                        case "Content":
                        case "Modified":
                            this.RaisePropertyChanged(e.PropertyName);
                            this.RaisePropertyChanged(() => this.TabText);
                            break;
                    }
                });
        }

        public Tab Model { get; private set; }

        public string Title
        {
            get { return Model.Title; }
            set { Model.Title = value; }
        }

        public string Content
        {
            get { return Model.Content; }
            set { Model.Content = value; }
        }

        public bool Modified
        {
            get { return Model.Modified; }
            set { Model.Modified = value; }
        }

        public string TabText
        {
            get
            {
                // A tab titled "Notes" with Modified true shows "Notes*"; a null or empty title
                // shows a fixed placeholder instead.
                return (string.IsNullOrEmpty(this.Title) ? "無題" : this.Title) + (this.Modified ? "*" : "");
            }
        }

        private DelegateCommand _CloseCommand;
        public DelegateCommand CloseCommand
        {
            get
            {
                if (_CloseCommand == null)
                    _CloseCommand = new DelegateCommand(Close);
                return _CloseCommand;
            }
        }

        private void Close()
        {
            // Closing only raises the model's Closed notifications; removing the tab is up to
            // their subscribers.
            this.Model.Close();
        }
    }
}
