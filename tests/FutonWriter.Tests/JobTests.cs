using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using Belvetra.FutonWriter.Models;
using Belvetra.FutonWriter.ReactiveHatenaApi;
using Belvetra.FutonWriter.ViewModels;
using HatenaDiaryServer;
using Livet;
using Livet.Messaging;
using Xunit;

namespace Belvetra.FutonWriter.Tests
{
    /// <summary>
    /// Each test has its own stand-in diary server, which HATENA_DIARY_URI points at.
    /// </summary>
    public class JobTests : IDisposable
    {
        private readonly DiaryServer server = new DiaryServer("test", "secret");

        static JobTests()
        {
            // Settings.SettingsFile is fixed on first use: keep it out of the user's own folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "FutonWriter.Tests"));
        }

        public JobTests()
        {
            var prefix = DiaryServer.FreePrefix();
            this.server.Start(prefix);
            Environment.SetEnvironmentVariable("HATENA_DIARY_URI", prefix);
            DispatcherHelper.UIDispatcher = Dispatcher.CurrentDispatcher;
        }

        public void Dispose()
        {
            this.server.Dispose();
        }

        private static HatenaDiary Client(string password = "secret")
        {
            return new HatenaDiary() { UserName = "test", Password = password };
        }

        private static MainWindowViewModel SignedIn()
        {
            var vm = new MainWindowViewModel();
            vm.Settings.UserName = "test";
            vm.Settings.Password = "secret";
            vm.Settings.UseCachedEntry = false;
            // As the TabControl selects its first tab.
            vm.SelectedTab = vm.Tabs[0];
            return vm;
        }

        private static Model ModelOf(MainWindowViewModel vm)
        {
            return (Model)typeof(MainWindowViewModel).GetField("model", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(vm);
        }

        /// <summary>
        /// Pumps the dispatcher, which gets what other threads hand back, until done or 10 seconds.
        /// </summary>
        private static bool Pump(Func<bool> done)
        {
            for (var i = 0; i < 500 && !done(); i++)
            {
                var frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
                Thread.Sleep(20);
            }
            return done();
        }

        private static void WaitFor(Func<bool> done)
        {
            Assert.True(Pump(done));
        }

        private static void DeleteSettingsFile()
        {
            if (File.Exists(Settings.SettingsFile))
                File.Delete(Settings.SettingsFile);
        }

        [Fact]
        public void StartsWithOneUntitledTab()
        {
            var tab = Assert.Single(new MainWindowViewModel().Tabs);
            Assert.Equal("無題", tab.TabText);
            Assert.False(tab.Modified);
        }

        [Fact]
        public void NewTabIsAddedAndSelected()
        {
            var vm = new MainWindowViewModel();
            vm.NewTabCommand.Execute(null);
            Assert.Equal(2, vm.Tabs.Count);
            Assert.Same(vm.Tabs[1], vm.SelectedTab);
        }

        [Fact]
        public void EditMarksTabModified()
        {
            var tab = new MainWindowViewModel().Tabs[0];
            var raised = new List<string>();
            tab.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);
            tab.Title = "題";
            tab.Content = "本文";
            Assert.True(tab.Modified);
            Assert.Equal("題*", tab.TabText);
            Assert.Contains("TabText", raised);
            tab.Title = "";
            Assert.Equal("無題*", tab.TabText);
        }

        [Fact]
        public void ClosedTabIsRemoved()
        {
            var vm = new MainWindowViewModel();
            vm.Tabs[0].CloseCommand.Execute(null);
            Assert.Empty(vm.Tabs);
        }

        [Fact]
        public void SettingsAreSavedAndLoaded()
        {
            DeleteSettingsFile();
            Assert.Null(Settings.Load().UserName);

            new SettingsWindowViewModel(new Settings()) { UserName = " user ", Password = "p@ss!word" }.SaveCommand.Execute(null);
            Assert.DoesNotContain("p@ss!word", File.ReadAllText(Settings.SettingsFile));
            var loaded = Settings.Load();
            Assert.Equal("user", loaded.UserName);
            Assert.Equal("p@ss!word", loaded.Password);

            File.WriteAllText(Settings.SettingsFile, "<Settings");
            Assert.Null(Settings.Load().UserName);
        }

        [Fact]
        public void PostEntryCreatesThenEdits()
        {
            var vm = SignedIn();
            var tab = vm.SelectedTab;
            Assert.False(vm.PostEntryCommand.CanExecute(null));
            tab.Title = "題";
            tab.Content = "本文 <1>";
            vm.PostEntryCommand.Execute(null);
            WaitFor(() => !tab.Modified);
            var dateId = tab.Model.Entry.DateId;
            Assert.Contains("/", dateId);
            Assert.Equal("本文 <1>", tab.Content);

            tab.Content = "本文 <2>";
            vm.PostEntryCommand.Execute(null);
            WaitFor(() => !tab.Modified);
            Assert.Equal(dateId, tab.Model.Entry.DateId);
            var posted = Assert.Single(Client().GetEntrys(1).ToList().Wait());
            Assert.Equal("<p>本文 &lt;2&gt;</p>", posted.Content);

            vm.Settings.Password = null;
            Assert.False(vm.PostEntryCommand.CanExecute(null));
        }

        [Fact]
        public void PostDraftCreatesThenEdits()
        {
            var vm = SignedIn();
            var tab = vm.SelectedTab;
            tab.Content = "下書き";
            vm.PostDraftCommand.Execute(null);
            WaitFor(() => !tab.Modified);
            var dateId = tab.Model.Entry.DateId;
            Assert.DoesNotContain("/", dateId);

            tab.Content = "下書き2";
            vm.PostDraftCommand.Execute(null);
            WaitFor(() => !tab.Modified);
            Assert.Equal(dateId, tab.Model.Entry.DateId);
            Assert.Equal("下書き2", Assert.Single(Client().GetDrafts(1).ToList().Wait()).Content);

            // A published entry's tab makes a new draft.
            vm.NewTabCommand.Execute(null);
            tab = vm.SelectedTab;
            tab.Content = "公開";
            vm.PostEntryCommand.Execute(null);
            WaitFor(() => !tab.Modified);
            tab.Content = "公開の下書き";
            vm.PostDraftCommand.Execute(null);
            WaitFor(() => !tab.Modified);
            Assert.DoesNotContain("/", tab.Model.Entry.DateId);
            Assert.Equal(2, Client().GetDrafts(1).ToList().Wait().Count);
        }

        [Fact]
        public void OpenEntryFromCaches()
        {
            var client = Client();
            for (var i = 1; i <= 11; i++)
            {
                client.PostEntry("記事" + i, "本文 <" + i + ">", null).Wait();
                client.PostDraft("下書き" + i, "下書き本文" + i, null).Wait();
            }
            var vm = SignedIn();
            var model = ModelOf(vm);
            var ui = Thread.CurrentThread;
            var changedElsewhere = 0;
            NotifyCollectionChangedEventHandler watch = (sender, e) => { if (Thread.CurrentThread != ui) Interlocked.Increment(ref changedElsewhere); };
            model.EntrysCache.CollectionChanged += watch;
            model.DraftsCache.CollectionChanged += watch;
            model.RefreshEntrysCache();
            model.RefreshDraftsCache();
            WaitFor(() => model.EntrysCache.Count == 11 && model.DraftsCache.Count == 11);
            // The caches, which the open window lists, change on the UI thread alone.
            Assert.Equal(0, changedElsewhere);

            // The fetch answers on another thread; the tab reaches the view model through the dispatcher.
            var entry = model.EntrysCache.Single(e => e.Title == "記事1");
            model.AddTab(entry);
            WaitFor(() => vm.Tabs.Count == 2);
            Assert.Same(vm.Tabs[1], vm.SelectedTab);
            Assert.Equal("本文 <1>", vm.SelectedTab.Content);
            Assert.Equal("testの日記", entry.BlogTitle);

            model.AddTab(model.DraftsCache.Single(e => e.Title == "下書き1"));
            WaitFor(() => vm.Tabs.Count == 3);
            Assert.Equal("下書き本文1", vm.SelectedTab.Content);

            model.Settings.UseCachedEntry = true;
            model.AddTab(entry);
            Assert.Equal(4, vm.Tabs.Count);
            Assert.Equal("本文 <1>", vm.Tabs[3].Content);
        }

        [Fact]
        public void ClosingSavesSettings()
        {
            DeleteSettingsFile();
            var vm = new MainWindowViewModel();
            vm.Settings.UserName = "closing";
            vm.ClosingCommand.Execute(null);
            Assert.Equal("closing", Settings.Load().UserName);
        }

        [Fact]
        public void WrongPasswordEndsInError()
        {
            Assert.ThrowsAny<WebException>(() => Client("wrong").GetEntrys(1).ToList().Wait());

            var vm = SignedIn();
            var model = ModelOf(vm);
            vm.Settings.Password = "wrong";
            var ended = new ManualResetEvent(false);
            model.GetEntryInfoCompletedEvent.Raised += (sender, e) => ended.Set();
            model.PostEntryCompletedEvent.Raised += (sender, e) => ended.Set();
            model.PostDraftCompletedEvent.Raised += (sender, e) => ended.Set();
            // As the main window does, but each window comes up only after its work has ended; it
            // stays up until its view model closes it.
            var leftOpen = 0;
            vm.Messenger.Raised += (sender, message) =>
            {
                ended.WaitOne(10000);
                var closed = false;
                ((TransitionMessage)message).TransitionViewModel.Messenger.Raised += (x, y) => closed = true;
                if (!Pump(() => closed))
                    leftOpen++;
            };

            // A failed entry fetch adds no tab, and its window, queued before the fetch ended, is not
            // left open.
            model.AddTab(new DiaryEntry() { DateId = "20261214/1" });
            Assert.True(ended.WaitOne(10000));

            // A failed post leaves the tab unsaved.
            var tab = vm.SelectedTab;
            tab.Content = "本文";
            ended.Reset();
            vm.PostEntryCommand.Execute(null);
            ended.Reset();
            vm.PostDraftCommand.Execute(null);
            Assert.Equal(0, leftOpen);
            Assert.Same(tab, Assert.Single(vm.Tabs));
            Assert.True(tab.Modified);
        }
    }
}
