/*
 * Models one editor tab: a title and text that mark the tab modified whenever they change, plus
 * the diary entry the tab was opened from. Assigning Entry copies the entry's title and text into
 * the tab and then clears Modified, so a freshly loaded tab starts unmodified. Close notifies both
 * ordinary Closed subscribers and Livet listeners on ClosedEvent.
 */
using System;
using Livet;
using Belvetra.FutonWriter.ReactiveHatenaApi;

namespace Belvetra.FutonWriter.Models
{
    public class Tab : NotificationObject
    {
        private string _Title;
        private string _Content;
        private bool _Modified;
        private DiaryEntry _Entry;

        public string Title
        {
            get { return _Title; }
            set
            {
                if (_Title == value)
                    return;
                _Title = value;
                RaisePropertyChanged("Title");
                // This is set after the change notification, so any real edit marks the tab
                // modified; LoadEntry clears the flag again afterwards.
                Modified = true;
            }
        }

        public string Content
        {
            get { return _Content; }
            set
            {
                if (_Content == value)
                    return;
                _Content = value;
                RaisePropertyChanged("Content");
                Modified = true;
            }
        }

        public bool Modified
        {
            get { return _Modified; }
            set
            {
                if (_Modified == value)
                    return;
                _Modified = value;
                RaisePropertyChanged("Modified");
            }
        }

        public DiaryEntry Entry
        {
            get { return _Entry; }
            set
            {
                if (_Entry == value)
                    return;
                _Entry = value;
                RaisePropertyChanged("Entry");
                LoadEntry();
            }
        }

        public void LoadEntry()
        {
            if (Entry == null)
                return;

            Title = Entry.Title;
            // Entries whose DateId contains a slash load their HatenaSyntax text; all others load
            // Content.
            Content = (Entry.DateId.Contains("/") ? Entry.HatenaSyntax : Entry.Content);
            Modified = false;
        }

        public event EventHandler<EventArgs> Closed;
        private Notificator<EventArgs> _ClosedEvent;
        public Notificator<EventArgs> ClosedEvent
        {
            get
            {
                // Created on first use, so OnClosed can raise it even if nothing has read the
                // property before.
                if (_ClosedEvent == null)
                    _ClosedEvent = new Notificator<EventArgs>();
                return _ClosedEvent;
            }
            set { _ClosedEvent = value; }
        }

        protected void OnClosed(EventArgs e)
        {
            if (Closed != null)
                Closed(this, e);
            ClosedEvent.Raise(e);
        }

        public void Close()
        {
            OnClosed(EventArgs.Empty);
        }
    }
}
