/*
 * Edits copies of the user name and password, leaving the Settings object untouched until Save.
 * Save trims the user name, writes both values back, saves the file and asks the view to close.
 * Validation errors for IDataErrorInfo are looked up per property in a dictionary, and saving is
 * allowed only while every recorded error is null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Livet;
using Livet.Commands;
using Livet.Messaging;

namespace Belvetra.FutonWriter.ViewModels
{
    public class SettingsWindowViewModel : ViewModel, IDataErrorInfo
    {
        private Models.Settings baseSettings;

        private DelegateCommand _SaveCommand;
        public DelegateCommand SaveCommand
        {
            get
            {
                if (_SaveCommand == null)
                    _SaveCommand = new DelegateCommand(Save, CanSave);
                return _SaveCommand;
            }
        }

        private Dictionary<string, string> errors = new Dictionary<string, string>();
        
        public SettingsWindowViewModel(Models.Settings baseSettings)
        {
            this.baseSettings = baseSettings;
            this.UserName = baseSettings.UserName;
            this.Password = baseSettings.Password;
        }

        public string Error
        {
            get { return null; }
        }

        public string this[string columnName]
        {
            get
            {
                string result;
                // TryGetValue leaves result null for a property with no entry, which WPF treats as
                // valid.
                errors.TryGetValue(columnName, out result);
                return result;
            }
        }

        private bool CanSave()
        {
            // All returns true on an empty dictionary, so saving is enabled until an error is
            // recorded.
            return errors.All(e => e.Value == null);
        }

        private void Save()
        {
            // Only the user name is trimmed, and a null name stays null; the password is stored
            // exactly as typed.
            baseSettings.UserName = UserName != null ? UserName.Trim() : null;
            baseSettings.Password = Password;
            baseSettings.Save();
            Messenger.Raise(new InteractionMessage("CloseWindow"));
        }

        private string _UserName;
        public string UserName
        {
            get { return _UserName; }
            set
            {
                if (_UserName == value)
                    return;
                _UserName = value;
                RaisePropertyChanged("UserName");
            }
        }

        private string _Password;
        public string Password
        {
            get { return _Password; }
            set
            {
                if (_Password == value)
                    return;
                _Password = value;
                RaisePropertyChanged("Password");
            }
        }
    }
}
