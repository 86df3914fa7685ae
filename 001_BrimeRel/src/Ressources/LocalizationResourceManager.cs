/*
 * A single shared instance, reachable as Instance or Current, reports the culture the texts are
 * read in.
 */
using System.ComponentModel;
using System.Globalization;
using BrimeRel.Resources;

namespace BrimeRel.Ressources
{
    /// <summary>The culture the APP's texts (AppResources) are read in.</summary>
    public class LocalizationResourceManager : INotifyPropertyChanged
    {
        public static LocalizationResourceManager Instance { get; } = new LocalizationResourceManager();

        public static LocalizationResourceManager Current => Instance;

        /// <summary>
        /// AppResources.Culture when it is set, else the current thread's UI culture, read anew at
        /// each get.
        /// </summary>
        public CultureInfo Culture => AppResources.Culture ?? CultureInfo.CurrentUICulture;

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
