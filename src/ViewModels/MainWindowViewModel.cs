/*
 * Drives the main window over one Model. It mirrors the model's tabs as TabViewModels, keeps the
 * newest tab selected, and exposes commands to post, save drafts, open entries, add tabs and edit
 * settings. Each post shows a modal progress window that the model's completion event closes. An
 * entry fetch does the same through a window posted later to the dispatcher queue. Settings are
 * saved when the window closes.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using Livet;
using Livet.Commands;
using Livet.Messaging;
using Belvetra.FutonWriter.Models;

namespace Belvetra.FutonWriter.ViewModels
{
    public class MainWindowViewModel : ViewModel
    {
        private Model model = new Model();

        public MainWindowViewModel()
        {
            // Tabs is built only when an entry assembly exists; otherwise it stays null and adds
            // don't change the selection.
            if (System.Reflection.Assembly.GetEntryAssembly() != null)
            {
                // Each Tab is wrapped in a TabViewModel, and collection changes are delivered on
                // the UI dispatcher.
                this.Tabs = ViewModelHelper.CreateReadOnlyNotificationDispatcherCollection<TabViewModel, Tab>(this.model.Tabs, t => new TabViewModel(t), DispatcherHelper.UIDispatcher);
                ViewModelHelper.BindNotifyCollectionChanged(this.Tabs, this, (sender, e) =>
                {
                    // Each added tab becomes the selected one; when several are added at once, the
                    // last one wins.
                    if (e.Action == NotifyCollectionChangedAction.Add)
                        this.SelectedTab = e.NewItems.OfType<TabViewModel>().LastOrDefault();
                });
            }

            ViewModelHelper.BindNotification(this.model.GetEntryInfoStartedEvent, this, (sender, e) => 
            {
                var vm = new AsyncProcessWindowViewModel() { ProcessDescription = "記事を取得しています。" };
                var completed = false;
                var handler = new EventHandler<EventArgs>((x, y) => { completed = true; vm.CloseWindow(); });
                // The handler is attached before the fetch starts and detached after the modal call,
                // and a fetch that ends before the window is raised keeps it from opening.
                this.model.GetEntryInfoCompleted += handler;
                // The thread only posts to the dispatcher, so the window can open only after
                // AddTab has returned and the UI thread is free. By then a quick fetch may already
                // have set completed.
                var th = new Thread(() =>
                {
                    DispatcherHelper.BeginInvoke(() =>
                    {
                        if (!completed)
                            this.Messenger.Raise(new TransitionMessage(vm, Livet.Messaging.TransitionMode.Modal, "ShowAsyncProcessWindow"));

                        this.model.GetEntryInfoCompleted -= handler;
                    });
                });
                th.Start();
            });
        }

        /// <summary>
        /// This is the same instance the model reads credentials from, so edits made here reach the
        /// next request.
        /// </summary>
        public Settings Settings
        {
            get
            {
                return this.model.Settings;
            }
        }

        public ReadOnlyNotificationDispatcherCollection<TabViewModel> Tabs { get; private set; }

        #region ClosingCommand
        private DelegateCommand _ClosingCommand;
        public DelegateCommand ClosingCommand
        {
            get
            {
                return _ClosingCommand ?? (_ClosingCommand = new DelegateCommand(Closing));
            }
        }

        private void Closing()
        {
            // Persists the settings when the window closes.
            this.Settings.Save();
        }
        #endregion

        private DelegateCommand _ShowSettingsWindowCommand;
        public DelegateCommand ShowSettingsWindowCommand
        {
            get
            {
                return this._ShowSettingsWindowCommand ?? (this._ShowSettingsWindowCommand = new DelegateCommand(this.ShowSettingsWindow));
            }
        }

        private void ShowSettingsWindow()
        {
            // Passes the shared Settings object, so changes made in that window apply without a
            // reload.
            this.Messenger.Raise(new TransitionMessage(new SettingsWindowViewModel(this.Settings), "ShowSettingsWindow"));
        }

        #region SelectedTab
        private TabViewModel _SelectedTab;
        public TabViewModel SelectedTab
        {
            get
            {
                return this._SelectedTab;
            }
            set
            {
                // An equal value returns early, so no change notification fires.
                if (this._SelectedTab == value)
                {
                    return;
                }
                this._SelectedTab = value;
                this.RaisePropertyChanged("SelectedTab");
            }
        }
        #endregion

        #region PostEntryCommand
        private DelegateCommand _PostEntryCommand;
        public DelegateCommand PostEntryCommand
        {
            get
            {
                return _PostEntryCommand ?? (_PostEntryCommand = new DelegateCommand(this.PostEntry, this.CanPostEntry));
            }
        }

        private bool CanPostEntry()
        {
            // Posting needs credentials, a selected tab and some non-whitespace content; content
            // of only spaces disables the command.
            return this.model.IsUserNameAndPasswordSet && this.SelectedTab != null && !string.IsNullOrWhiteSpace(this.SelectedTab.Content);
        }

        private void PostEntry()
        {
            var vm = new AsyncProcessWindowViewModel() { ProcessDescription = "投稿しています。" };
            var handler = new EventHandler<EventArgs>((sender, e) => vm.CloseWindow());

            // The handler is attached before the post starts so its completion isn't missed. The
            // modal Raise returns once the handler closes the window, and the handler is then
            // removed so a later post can't close this stale window.
            this.model.PostEntryCompleted += handler;
            this.model.PostEntry(this.SelectedTab.Model);

            this.Messenger.Raise(new TransitionMessage(vm, Livet.Messaging.TransitionMode.Modal, "ShowAsyncProcessWindow"));

            this.model.PostEntryCompleted -= handler;
        }
        #endregion

        #region NewTabCommand
        private DelegateCommand _NewTabCommand;
        public DelegateCommand NewTabCommand
        {
            get
            {
                return _NewTabCommand ?? (_NewTabCommand = new DelegateCommand(this.NewTab));
            }
        }

        private void NewTab()
        {
            // AddTab(null) adds the tab at once with no fetch; the selection is set here as well
            // as by the Add handler.
            this.model.AddTab(null);
            this.SelectedTab = this.Tabs.Last();
        }
        #endregion

        #region PostDraftCommand
        private DelegateCommand _PostDraftCommand;
        public DelegateCommand PostDraftCommand
        {
            get
            {
                return _PostDraftCommand ?? (_PostDraftCommand = new DelegateCommand(this.PostDraft, this.CanPostDraft));
            }
        }

        private bool CanPostDraft()
        {
            // Uses the same conditions as CanPostEntry.
            return this.model.IsUserNameAndPasswordSet && this.SelectedTab != null && !string.IsNullOrWhiteSpace(this.SelectedTab.Content);
        }

        private void PostDraft()
        {
            // Follows the same sequence as PostEntry, with PostDraftCompleted closing the window.
            var vm = new AsyncProcessWindowViewModel() { ProcessDescription = "下書きを投稿しています。" };
            var handler = new EventHandler<EventArgs>((sender, e) => vm.CloseWindow());

            this.model.PostDraftCompleted += handler;
            this.model.PostDraft(this.SelectedTab.Model);

            this.Messenger.Raise(new TransitionMessage(vm, Livet.Messaging.TransitionMode.Modal, "ShowAsyncProcessWindow"));

            this.model.PostDraftCompleted -= handler;
        }
        #endregion

        #region OpenEntryCommand
        private DelegateCommand _OpenEntryCommand;
        public DelegateCommand OpenEntryCommand
        {
            get
            {
                return _OpenEntryCommand ?? (_OpenEntryCommand = new DelegateCommand(this.OpenEntry));
            }
        }

        private void OpenEntry()
        {
            var vm = new OpenWindowViewModel(this.model);
            this.Messenger.Raise(new TransitionMessage(vm, "ShowOpenWindow"));

            // IsCanceled and SelectedEntry are read once Raise returns. AddTab may fetch the entry
            // first, which triggers the progress window set up in the constructor.
            if (!vm.IsCanceled)
            {
                this.model.AddTab(vm.SelectedEntry);
            }
        }
        #endregion
    }
}
