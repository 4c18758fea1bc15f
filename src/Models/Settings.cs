/*
 * Holds the user name, password and a cached-entry flag, raising change notifications for binding,
 * and keeps them as XML in the roaming application-data folder. Load returns a new default
 * instance when reading or deserializing fails for any reason, such as a missing file. The
 * serializer skips Password and reads and writes ProtectedPassword instead. That property encrypts
 * through the Windows data protection API for the current user and stores the result as base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using Livet;

namespace Belvetra.FutonWriter.Models
{
    public class Settings : NotificationObject
    {
        public static readonly string SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),@"FutonWriter\Settings.xml");

        private string _UserName;
        private string _Password;
        private bool _UseCachedEntry;

        public static Settings Load()
        {
            try
            {
                using (var sr = new StreamReader(SettingsFile))
                {
                    return new XmlSerializer(typeof(Settings)).Deserialize(sr) as Settings;
                }

            }
            catch
            {
                return new Settings();
            }
        }

        public void Save()
        {
            // CreateDirectory does nothing if the folder already exists, so Save also works on
            // first run.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));

            using (var sw = new StreamWriter(SettingsFile))
            {
                new XmlSerializer(typeof(Settings)).Serialize(sw, this);
            }
        }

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

        [XmlIgnore]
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

        [XmlElement("Password")]
        public string ProtectedPassword
        {
            // Read by the serializer during Save; a null password stays null instead of being
            // encrypted.
            get { return Protect(_Password); }
            set { _Password = Unprotect(value); }
        }

        private static string Protect(string value)
        {
            if (value == null)
                return null;
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        private static string Unprotect(string value)
        {
            // An empty element yields an empty password rather than an error.
            if (string.IsNullOrEmpty(value))
                return value;
            // A value that is not base64, or that this user cannot decrypt, is kept unchanged as
            // the password, so a bad value does not fail the whole Load.
            try
            {
                var data = ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (FormatException)
            {
                return value;
            }
            catch (CryptographicException)
            {
                return value;
            }
        }
        
        public bool UseCachedEntry
        {
            get { return _UseCachedEntry; }
            set
            {
                if (_UseCachedEntry == value)
                    return;
                _UseCachedEntry = value;
                RaisePropertyChanged("UseCachedEntry");
            }
        }        
    }
}
