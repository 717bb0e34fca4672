using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using WebInstaller.Annotations;
using WebInstaller.Helpers.Extensions;

namespace WebInstaller.Theming
{
    public sealed class ApplicationThemeManager : INotifyPropertyChanged
    {
        //Private Members
        private static ApplicationThemeManager _themeManager = null;

        private static Theme _currentTheme = Theme.ZentaVik;

        public static ApplicationThemeManager Current
        {
            get
            {
                if (_themeManager == null)
                {
                    _themeManager = new ApplicationThemeManager();
                    _themeManager.SetRegularTheme();
                }

                return _themeManager;
            }
        }

        public Theme CurrentTheme => _currentTheme;

        public Uri ThemeSource
        {
            get => GetThemeSource();
            set
            {
                if (ThemeSource == value)
                    return;

                SetThemeSource(value);
                OnPropertyChanged(nameof(ThemeSource));
            }
        }

        /// <summary>
        /// Retrieves the CurrentTheme as a Product Name
        /// </summary>
        /// <returns></returns>
        public string GetProductName()
        {
            return $"{_currentTheme.GetDescription()} {(int)_currentTheme}";
        }

        /// <summary>
        /// Retrieves the CurrentTheme as a ShortName
        /// </summary>
        /// <returns></returns>
        public string GetProductNameShort()
        {
            return _currentTheme.GetDescription();
        }

        /// <summary>
        /// Retrieves the CurrentTheme as a Publisher name
        /// </summary>
        /// <returns></returns>
        public string GetPublisher()
        {
            return _currentTheme.GetCompany();
        }

        /// <summary>
        /// Returns the Uri for the Installer for the Current Theme
        /// </summary>
        /// <returns></returns>
        public string GetBaseInstallerUri()
        {
            if (_currentTheme == Theme.ZentaVik)
            {
                return $"https://download.vpnvendor.example/windows/webinstaller/{(int)_currentTheme}/";
            }
            else
            {
                return $"https://download.vpnvendor.example/windows/webinstaller/{GetProductNameShort().ToLower()}/{(int)_currentTheme}/";
            }
        } 

        /// <summary>
        /// Retrieves the CurrentTheme as a Product Name
        /// </summary>
        /// <returns></returns>
        public string ProductName => GetProductName();

        /// <summary>
        /// Retrieves the CurrentTheme as a ShortName
        /// </summary>
        /// <returns></returns>
        public string ProductNameShort => GetProductNameShort();

     

        /// <summary>
        /// Retrieves the default Theme source
        /// </summary>
        /// <returns></returns>
        private string GetThemeFolder()
        {
            return @"/Themes/";
        }

        /// <summary>
        /// Sets the Default Theme
        /// </summary>
        private void SetRegularTheme()
        {

            ThemeSource = new Uri(GetThemeFolder() + _currentTheme.GetDescription() + ".xaml", UriKind.Relative);

        }


        /// <summary>
        /// Sets the Brirenix Theme
        /// </summary>
        public void SetBrirenixTheme()
        {

            ThemeSource = new Uri(GetThemeFolder() + Theme.Brirenix.GetDescription() + ".xaml", UriKind.Relative);

        }

        /// <summary>
        /// Retrieves the Current Theme source
        /// </summary>
        /// <returns></returns>
        private Uri GetThemeSource()
        {
            return GetThemeDictionary()?.Source;
        }

        /// <summary>
        /// Retrieves the current Theme Dictionary
        /// </summary>
        /// <returns></returns>
        private static ResourceDictionary GetThemeDictionary()
        {
            return Application.Current.Resources.MergedDictionaries.Where(dict =>
                dict.Contains("WindowBackground")).FirstOrDefault();
        }

        /// <summary>
        /// Set the Theme source
        /// </summary>
        /// <param name="source"></param>
        private void SetThemeSource(Uri source)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            var oldThemeDictionary = GetThemeDictionary();

            Collection<ResourceDictionary> resourceDictionaryCollection =
                Application.Current.Resources.MergedDictionaries;

            ResourceDictionary themeDictionary = new ResourceDictionary { Source = source };
            resourceDictionaryCollection.Add(themeDictionary);
            if (oldThemeDictionary != null)
                resourceDictionaryCollection.Remove(oldThemeDictionary);

            OnPropertyChanged(nameof(ThemeSource));
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        //Returns the Service Name that goes in Windows to manage the ServiceUI
        public string ServiceName()
        {
            return $"{GetProductNameShort()}{(int)_currentTheme}Service";
        }

      
    }
}
