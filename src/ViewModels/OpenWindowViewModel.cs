/*
 * Backs a window for choosing an existing diary entry or draft to open. Tabs are built only when
 * the view runs LoadedCommand: one over the model's entries cache and one over its drafts cache.
 * Each cache is asked to refresh only if it is currently empty. SelectedEntry follows the selected
 * tab's selection, and CompleteCommand is usable only while an entry is chosen. IsCanceled starts
 * true and only Complete clears it, so closing the window any other way reads as a cancel.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using Livet;
using Livet.Commands;
using Livet.Messaging;
using Belvetra.FutonWriter.Models;
using Belvetra.FutonWriter.ReactiveHatenaApi;

namespace Belvetra.FutonWriter.ViewModels
{
    public class OpenWindowViewModel : ViewModel
    {
        private Model model;

        public class TabInfo : ViewModel
        {
            public TabInfo(string name, ObservableCollection<DiaryEntry> entrys)
            {
                this.Name = name;
                // The cache, which the model fills on the UI thread, is wrapped for the UI
                // dispatcher, and entries are listed with the most recently edited first.
                Entrys = new System.Windows.Data.CollectionViewSource()
                {
                    Source = entrys.CreateReadOnlyNotificationDispatcherCollection(e => e, Livet.DispatcherHelper.UIDispatcher)
                }.View;
                // Sorts the view, not the underlying cache, by Edited, newest first.
                Entrys.SortDescriptions.Add(new SortDescription("Edited", ListSortDirection.Descending));
            }

            public string Name { get; private set; }
            public ICollectionView Entrys { get; private set; }

            private DiaryEntry _SelectedEntry;
            public DiaryEntry SelectedEntry
            {
                get { return _SelectedEntry; }
                set
                {
                    if (_SelectedEntry == value)
                        return;
                    _SelectedEntry = value;
                    RaisePropertyChanged("SelectedEntry");
                }
            }
        }

        private TabInfo _SelectedTab;

        public OpenWindowViewModel(Model model)
        {
            this.model = model;
            this.IsCanceled = true;
        }

        public TabInfo[] Tabs { get; private set; }

        public TabInfo SelectedTab
        {
            get { return _SelectedTab; }
            set
            {
                if (_SelectedTab == value)
                    return;
                _SelectedTab = value;
                RaisePropertyChanged("SelectedTab");
            }
        }

        public DiaryEntry SelectedEntry
        {
            get
            {
                if (this.SelectedTab == null)
                    return null;
                else
                    return this.SelectedTab.SelectedEntry;
            }
        }

        public bool IsCanceled { get; private set; }

        private DelegateCommand _LoadedCommand;
        public DelegateCommand LoadedCommand
        {
            get
            {
                if (_LoadedCommand == null)
                    _LoadedCommand = new DelegateCommand(Loaded);
                return _LoadedCommand;
            }
        }

        private void Loaded()
        {
            // Tabs stays null until this runs, so bindings to it must cope with null; the change
            // raised below tells the view the tabs now exist.
            this.Tabs = new TabInfo[]
            {
                new TabInfo("過去の記事", this.model.EntrysCache)
                , new TabInfo("下書き記事", this.model.DraftsCache)
            };
            foreach (var i in this.Tabs)
            {
                // Any property change on a tab, including its SelectedEntry, re-raises this view
                // model's SelectedEntry, which is derived and has no setter of its own.
                i.BindNotifyChanged(this, (sender, e) => this.RaisePropertyChanged(() => this.SelectedEntry));
            }
            this.RaisePropertyChanged(() => this.Tabs);
            // The first tab, over the entries cache, starts selected.
            this.SelectedTab = this.Tabs[0];
            this.RefreshEntrys();
        }

        private DelegateCommand _RefreshEntrysCommand;
        public DelegateCommand RefreshEntrysCommand
        {
            get
            {
                if (_RefreshEntrysCommand == null)
                    _RefreshEntrysCommand = new DelegateCommand(RefreshEntrys);
                return _RefreshEntrysCommand;
            }
        }

        private void RefreshEntrys()
        {
            // Only an empty cache triggers a fetch, so a cache that already holds items is not
            // fetched again when the window reopens. RefreshEntrysCommand follows the same rule.
            if (!this.model.EntrysCache.Any())
                this.model.RefreshEntrysCache();
            if (!this.model.DraftsCache.Any())
                this.model.RefreshDraftsCache();
        }

        private DelegateCommand _CompleteCommand;
        public DelegateCommand CompleteCommand
        {
            get
            {
                if (_CompleteCommand == null)
                    _CompleteCommand = new DelegateCommand(Complete, CanComplete);
                return _CompleteCommand;
            }
        }

        private bool CanComplete()
        {
            return this.SelectedEntry != null;
        }

        private void Complete()
        {
            // IsCanceled is cleared before the close message, so the caller sees a confirmed
            // choice once the window closes; the message key must match the view's messenger
            // trigger.
            this.IsCanceled = false;
            this.Messenger.Raise(new InteractionMessage("CloseWindow"));
        }
    }
}
