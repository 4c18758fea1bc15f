/*
 * Holds the editor's state and talks to the Hatena diary service through a list of tabs, two
 * caches (published entries and drafts) and lazily loaded settings that give each new client its
 * credentials. Opening, posting and refreshing start observable requests whose results are merged
 * into a cache on the UI thread and then loaded into a tab. Each kind of request reports its end
 * through a completed event, raised both as a .NET event and through a Notificator; the view model
 * uses these to close progress windows. A DateId containing '/' marks a published entry, and any
 * other DateId marks a draft.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using System.Threading;
using Livet;
using Belvetra.FutonWriter.ReactiveHatenaApi;

namespace Belvetra.FutonWriter.Models
{
    public class Model : NotificationObject
    {
        private Settings settings = null;
        /// <summary>
        /// Loaded on first read and kept in the field, so Settings.Load runs once unless it returns
        /// null. Later reads, including the credentials each client takes, see the same instance
        /// and any edits made to it.
        /// </summary>
        public Settings Settings
        {
            get
            {
                return (this.settings = this.settings ?? Settings.Load());
            }
        }

        public ObservableCollection<Tab> Tabs { get; private set; }

        public Model()
        {
            this.Tabs = new ObservableCollection<Tab>();
            // The model starts with one blank tab. The caches are created after this call, which
            // works only because the null path of AddTab never reads them.
            this.AddTab(null);

            this.EntrysCache = new ObservableCollection<DiaryEntry>();
            this.DraftsCache = new ObservableCollection<DiaryEntry>();
        }

        #region GetEntryInfoStarted event

        public event EventHandler<EventArgs> GetEntryInfoStarted;

        /// <summary>
        /// Created on the first read of the property; the setter lets a caller put in its own
        /// Notificator.
        /// </summary>
        private Notificator<EventArgs> _GetEntryInfoStartedEvent;
        public Notificator<EventArgs> GetEntryInfoStartedEvent
        {
            get
            {
                if (this._GetEntryInfoStartedEvent == null)
                {
                    this._GetEntryInfoStartedEvent = new Notificator<EventArgs>();
                }
                return this._GetEntryInfoStartedEvent;
            }
            set
            {
                this._GetEntryInfoStartedEvent = value;
            }
        }

        /// <summary>
        /// Raises the plain event first and then the Notificator, so both kinds of subscriber hear
        /// each start. Copying the delegate to eh first means a handler removed on another thread
        /// can't leave a null to call.
        /// </summary>
        protected void OnGetEntryInfoStarted(EventArgs e)
        {
            var eh = this.GetEntryInfoStarted;
            if (eh != null) eh(this, e);
            this.GetEntryInfoStartedEvent.Raise(e);
        }
        #endregion

        #region GetEntryInfoCompleted event

        public event EventHandler<EventArgs> GetEntryInfoCompleted;

        private Notificator<EventArgs> _GetEntryInfoCompletedEvent;
        public Notificator<EventArgs> GetEntryInfoCompletedEvent
        {
            get
            {
                if (this._GetEntryInfoCompletedEvent == null)
                {
                    this._GetEntryInfoCompletedEvent = new Notificator<EventArgs>();
                }
                return this._GetEntryInfoCompletedEvent;
            }
            set
            {
                this._GetEntryInfoCompletedEvent = value;
            }
        }

        /// <summary>
        /// Called from the fetch's Finally, after a successful fetch has already added its tab, and
        /// also when the fetch fails.
        /// </summary>
        protected void OnGetEntryInfoCompleted(EventArgs e)
        {
            var eh = this.GetEntryInfoCompleted;
            if (eh != null) eh(this, e);
            this.GetEntryInfoCompletedEvent.Raise(e);
        }
        #endregion

        /// <summary>
        /// A null entry adds a blank tab at once. With UseCachedEntry on, an entry that already has
        /// Hatena syntax text is added without a request. Any other entry is fetched first.
        /// </summary>
        public void AddTab(DiaryEntry entry)
        {
            var tab = new Tab() { Entry = entry };
            // When the tab raises ClosedEvent, it is removed from Tabs.
            NotificatorHelper.BindNotification(tab.ClosedEvent, this, (sender, e) => this.Tabs.Remove(tab));

            if (entry == null || (this.Settings.UseCachedEntry && !string.IsNullOrEmpty(entry.HatenaSyntax)))
            {
                this.Tabs.Add(tab);
                return;
            }
            else
            {
                this.OnGetEntryInfoStarted(EventArgs.Empty);
                IObservable<DiaryEntry> o;
                // A DateId with '/' is fetched as a published entry through GetEntry; one without
                // '/' is fetched as a draft through GetDraft.
                if (entry.DateId.Contains('/'))
                    o = this.CreateHatenaDiaryClient().GetEntry(entry.DateId);
                else
                    o = this.CreateHatenaDiaryClient().GetDraft(entry.DateId);

                // A failed fetch has its error swallowed and its tab is never added, but Finally
                // still raises GetEntryInfoCompleted so listeners see the end.
                o.Finally(() => this.OnGetEntryInfoCompleted(EventArgs.Empty))
                    .Subscribe(res =>
                    {
                        // The cache is chosen from the returned DateId, and the tab is given the
                        // cached instance, so the tab and the cache share one object.
                        tab.Entry = MergeOrAddEntry(res, res.DateId.Contains('/') ? this.EntrysCache : this.DraftsCache);
                        tab.LoadEntry();
                        this.Tabs.Add(tab);
                    }, ex => { });
            }
        }

        /// <summary>
        /// Both values must be non-empty; the view model gates its post commands on this.
        /// </summary>
        public bool IsUserNameAndPasswordSet
        {
            get
            {
                return !string.IsNullOrEmpty(this.Settings.UserName) && !string.IsNullOrEmpty(this.Settings.Password);
            }
        }

        /// <summary>
        /// Returns the version of the assembly whose method called this one, as GetCallingAssembly
        /// resolves it at run time.
        /// </summary>
        public static System.Version GetAssemblyVersion()
        {
            return System.Reflection.Assembly.GetCallingAssembly().GetName().Version;
        }

        /// <summary>
        /// A new client is built for each call, so changed credentials apply to the next request.
        /// </summary>
        private HatenaDiary CreateHatenaDiaryClient()
        {
            return new HatenaDiary() { UserName = this.Settings.UserName, Password = this.Settings.Password };
        }

        /// <summary>
        /// Built the same way as the diary client, from the current credentials.
        /// </summary>
        private HatenaFotolife CreateHatenaFotolifeClient()
        {
            return new HatenaFotolife() { UserName = this.Settings.UserName, Password = this.Settings.Password };
        }

        #region PostEntryCompleted event

        public event EventHandler<EventArgs> PostEntryCompleted;

        private Notificator<EventArgs> _PostEntryCompletedEvent;
        public Notificator<EventArgs> PostEntryCompletedEvent
        {
            get
            {
                if (this._PostEntryCompletedEvent == null)
                {
                    this._PostEntryCompletedEvent = new Notificator<EventArgs>();
                }
                return this._PostEntryCompletedEvent;
            }
            set
            {
                this._PostEntryCompletedEvent = value;
            }
        }

        /// <summary>
        /// Called from Finally whenever an edit or a new post ends, whether it succeeded or failed.
        /// </summary>
        protected void OnPostEntryCompleted(EventArgs e)
        {
            var eh = this.PostEntryCompleted;
            if (eh != null) eh(this, e);
            this.PostEntryCompletedEvent.Raise(e);
        }
        #endregion

        public void PostEntry(Tab tab)
        {
            var client = this.CreateHatenaDiaryClient();
            // Only a tab whose entry is already published is edited in place; a new tab or a draft
            // tab is posted as a new entry, and the draft stays where it is. A failed post leaves the
            // tab as it was, unsaved.
            if (tab.Entry != null && tab.Entry.DateId.Contains('/'))
                client.EditEntry(tab.Entry.DateId, tab.Title, tab.Content, null)
                    .Finally(() => this.OnPostEntryCompleted(EventArgs.Empty))
                    .Subscribe(res =>
                    {
                        // The merge overwrites the cached copy's title and content; the other
                        // fields keep their cached values where the response leaves them empty.
                        tab.Entry = MergeOrAddEntry(res, this.EntrysCache);
                        tab.LoadEntry();
                    }, ex => { });
            else
                client.PostEntry(tab.Title, tab.Content, null)
                    .Finally(() => this.OnPostEntryCompleted(EventArgs.Empty))
                    .Subscribe(res =>
                    {
                        // If the returned DateId is not yet in EntrysCache, the entry is added
                        // rather than merged.
                        tab.Entry = MergeOrAddEntry(res, this.EntrysCache);
                        tab.LoadEntry();
                    }, ex => { });
        }

        #region PostDraftCompleted event

        public event EventHandler<EventArgs> PostDraftCompleted;

        private Notificator<EventArgs> _PostDraftCompletedEvent;
        public Notificator<EventArgs> PostDraftCompletedEvent
        {
            get
            {
                if (this._PostDraftCompletedEvent == null)
                {
                    this._PostDraftCompletedEvent = new Notificator<EventArgs>();
                }
                return this._PostDraftCompletedEvent;
            }
            set
            {
                this._PostDraftCompletedEvent = value;
            }
        }

        protected void OnPostDraftCompleted(EventArgs e)
        {
            var eh = this.PostDraftCompleted;
            if (eh != null) eh(this, e);
            this.PostDraftCompletedEvent.Raise(e);
        }
        #endregion

        public void PostDraft(Tab tab)
        {
            var client = this.CreateHatenaDiaryClient();
            // Only a tab opened from a draft is edited as that draft; a new tab or a published
            // entry is posted as a new draft. A failed post leaves the tab as it was, unsaved.
            if (tab.Entry != null && !tab.Entry.DateId.Contains('/'))
                client.EditDraft(tab.Entry.DateId, tab.Title, tab.Content, null)
                    .Finally(() => this.OnPostDraftCompleted(EventArgs.Empty))
                    .Subscribe(res =>
                    {
                        // The edited draft is merged into its existing DraftsCache item, which the
                        // tab already holds.
                        tab.Entry = MergeOrAddEntry(res, this.DraftsCache);
                        tab.LoadEntry();
                    }, ex => { });
            else
                client.PostDraft(tab.Title, tab.Content, null)
                    .Finally(() => this.OnPostDraftCompleted(EventArgs.Empty))
                    .Subscribe(res =>
                    {
                        // A new draft whose DateId is not yet cached is added to DraftsCache.
                        tab.Entry = MergeOrAddEntry(res, this.DraftsCache);
                        tab.LoadEntry();
                    }, ex => { });
        }

        /// <summary>
        /// Filled by the Refresh methods and by each fetch or post; tabs hold the same instances
        /// these collections hold.
        /// </summary>
        public ObservableCollection<DiaryEntry> EntrysCache { get; private set; }
        public ObservableCollection<DiaryEntry> DraftsCache { get; private set; }

        /// <summary>
        /// Cache entries are matched by DateId. SingleOrDefault throws if the collection holds two
        /// with the same DateId. The caches are changed on the UI thread alone, so merges from the
        /// fetch threads never race one another or the views.
        /// </summary>
        private static DiaryEntry MergeOrAddEntry(DiaryEntry entry, ICollection<DiaryEntry> targetCollection)
        {
            // Off the UI thread, the method re-runs itself through the dispatcher and blocks on
            // done until that run sets merged. This lets callers on fetch threads still get the
            // cached instance back.
            if (!DispatcherHelper.UIDispatcher.CheckAccess())
            {
                DiaryEntry merged = null;
                var done = new ManualResetEvent(false);
                DispatcherHelper.BeginInvoke(() => { merged = MergeOrAddEntry(entry, targetCollection); done.Set(); });
                done.WaitOne();
                return merged;
            }
            // SingleOrDefault scans the whole collection, so each merge takes time linear in the
            // cache size.
            var res = targetCollection.SingleOrDefault(e => e.DateId == entry.DateId);
            if (res == null)
            {
                res = entry;
                targetCollection.Add(res);
            }
            else
            {
                // An incoming Edited equal to default(DateTime) counts as missing. For example, a
                // cached HatenaSyntax of "a" with an empty incoming value stays "a", while Title
                // and Content are always taken from the incoming entry, even when empty.
                res.Edited = entry.Edited == default(DateTime) ? res.Edited : entry.Edited;
                res.BlogPageUri = string.IsNullOrEmpty(entry.BlogPageUri) ? res.BlogPageUri : entry.BlogPageUri;
                res.BlogTitle = string.IsNullOrEmpty(entry.BlogTitle) ? res.BlogTitle : entry.BlogTitle;
                res.Title = entry.Title;
                res.Content = entry.Content;
                res.HatenaSyntax = string.IsNullOrEmpty(entry.HatenaSyntax) ? res.HatenaSyntax : entry.HatenaSyntax;
            }
            return res;
        }

        public void RefreshEntrysCache()
        {
            // The cache is cleared on the calling thread before the background thread starts, so
            // views see an empty list that fills page by page.
            this.EntrysCache.Clear();
            var th = new Thread(() =>
                {
                    // Pages are requested from 1 upward; page++ passes the current number to
                    // GetEntrys and then advances it.
                    int page = 1;
                    while (true)
                    {
                        var o = this.CreateHatenaDiaryClient().GetEntrys(page++);
                        var anyEntry = false;
                        // anyEntry records whether this page produced any entry; a page that fails
                        // ends the loop as an empty one does. The merge runs on the UI thread.
                        o.Catch(Observable.Empty<DiaryEntry>()).ForEach(e => { MergeOrAddEntry(e, this.EntrysCache); anyEntry = true; });
                        if (!anyEntry) break;
                    }
                }) { IsBackground = true };
            // IsBackground lets the process exit while pages are still loading.
            th.Start();
        }

        public void RefreshDraftsCache()
        {
            this.DraftsCache.Clear();
            // Runs the same paging loop as RefreshEntrysCache, over the draft list, merging each
            // item into DraftsCache.
            var th = new Thread(() =>
            {
                int page = 1;
                while (true)
                {
                    var o = this.CreateHatenaDiaryClient().GetDrafts(page++);
                    var anyEntry = false;
                    o.Catch(Observable.Empty<DiaryEntry>()).ForEach(e => { MergeOrAddEntry(e, this.DraftsCache); anyEntry = true; });
                    if (!anyEntry) break;
                }
            }) { IsBackground = true };
            th.Start();
        }
    }
}
