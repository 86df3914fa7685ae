/*
 * Base view model for pages: it builds a display name for the current user, keeps the back, logout
 * and profile icons for the active theme, and raises change notifications for data binding. The
 * constructor sets the name and profile label first. It then loads the theme icons, picks the back
 * icon and wires two commands to virtual handlers. Icons are held in static fields that every
 * instance shares. NavBackImgSrc compares against those fields to choose its accessibility text,
 * so the icons must be loaded before it is set.
 */
using BrimeRel.Models;
using BrimeRel.Themes;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using System.Windows.Input;
using BrimeRel.Views;
using System;

namespace BrimeRel.ViewModels
{
	public class BaseViewModel : INotifyPropertyChanged
	{
		/// <summary>
		/// Log tag passed to LoggerHelper by the default handlers; subclasses can replace it.
		/// </summary>
		protected string LTAG = "BaseViewModel";
		private string logname_m = "";

		private bool mainaccess_m = true;
		private string accessnavbacktext = "";
		private string accessprofile = "";
		protected string pageaccess_m = "";
		protected static ImageSource ProfileImgSrc;
		protected static ImageSource LogOutImgSrc;
		protected static ImageSource BackImgSrc;

		private ImageSource backbtnsrc_m;
		private bool accessnavback;
		/// <summary>
		/// Takes whatever ProfileImgSrc holds when the instance is built, possibly null before the
		/// first UpdateLogout; the constructor then replaces it through UpdateLogout.
		/// </summary>
		private ImageSource profilebtnsrc_m = ProfileImgSrc;


		protected BaseViewModel()
		{
			// For a culture name containing "zh", the name is the last name, a space, then the
			// first name; any other culture gets the first name only.
			if (DependencyService.Get<ILocalize>().GetCurrentCultureInfo().Name.Contains("zh"))
			{
				LogName = App.currentUser.LastName + " " + App.currentUser.FirstName;
			}
			else
			{
				LogName = App.currentUser.FirstName;
			}

			// With both names non-empty, the label is the translated "activeprofile" text followed
			// by LogName. With no last page name it is LogName alone; otherwise it stays empty.
			if (App.currentUser != null && App.currentUser.FirstName != "" && App.currentUser.LastName != "")
			{
				AccessProfile = ServerTraduction.GetValue("activeprofile") + LogName;
			}
			else if (CustomViewExtensions.GetLastPageName() == "")
			{
				AccessProfile = LogName;
			}

			// Runs before NavBackImgSrc is set so that the back icon assigned next is the same
			// instance NavBackImgSrc compares against.
			UpdateLogout();
			NavBackImgSrc = BackImgSrc;
			OnBackCommand = new Command(() => { OnBack(); });
			OnProfileTapCommand = new Command(() => { OnProfileTap(); });

		}
		/// <summary>
		/// Reloads all three icons from the embedded resources of the current theme folder and
		/// replaces the shared static fields. Every instance sees the new images, but only this
		/// instance's ProfileSrc is updated.
		/// </summary>
		public void UpdateLogout()
		{
			string prefix = "BrimeRel.Images." + ThemeManager.CurrentThemeFile() + ".";

			BackImgSrc = ImageSource.FromResource(prefix + "back.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
			ProfileImgSrc = ImageSource.FromResource(prefix + "profile_icon.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
			LogOutImgSrc = ImageSource.FromResource(prefix + "logout.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
			ProfileSrc = ProfileImgSrc;


		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
		{
			// Equal values leave storage untouched, raise no event and return false.
			if (Equals(storage, value))
			{
				return false;
			}

			storage = value;
			OnPropertyChanged(propertyName);
			return true;
		}

		public ImageSource NavBackImgSrc
		{
			get { return backbtnsrc_m; }
			set
			{
				if (backbtnsrc_m != value)
				{
					backbtnsrc_m = value;
					try
					{
						// These checks compare references to the shared icon instances, so an
						// image loaded separately from the same file falls into the else branch.
						if (value == BackImgSrc)
						{
							NavBackAccessibility = true;
							NavBackAccessibilityText = ServerTraduction.GetValue("navback");
						}
						else if (value == LogOutImgSrc)
						{
							NavBackAccessibility = true;
							NavBackAccessibilityText = ServerTraduction.GetValue("logout");
						}
						else
						{
							NavBackAccessibility = false;
							NavBackAccessibilityText = ServerTraduction.GetValue("");
						}
					}
					catch (Exception)
					{
					}
					OnPropertyChanged("NavBackImgSrc");
				}
			}
		}

		public ImageSource ProfileSrc
		{
			get { return profilebtnsrc_m; }
			set
			{
				if (profilebtnsrc_m != value)
				{
					profilebtnsrc_m = value;
					OnPropertyChanged("ProfileSrc");
				}
			}
		}

		public string LogName
		{
			get { return logname_m; }
			set
			{
				if (logname_m != value)
				{
					logname_m = value;
					OnPropertyChanged("LogName");
				}
			}
		}



		public string AccessProfile
		{
			get { return accessprofile; }
			set
			{
				if (accessprofile != value)
				{
					accessprofile = value;
					OnPropertyChanged("AccessProfile");
				}
			}
		}


		public bool NavBackAccessibility
		{
			get { return accessnavback; }
			set
			{
				if (accessnavback != value)
				{
					accessnavback = value;
					OnPropertyChanged("NavBackAccessibility");
				}
			}
		}




		public bool PageAccessibility
		{
			get { return mainaccess_m; }
			set
			{
				if (mainaccess_m != value)
				{
					mainaccess_m = value;
					OnPropertyChanged("PageAccessibility");
					// The hook runs after bound views have been notified of the new value.
					OnPageAccessibilityChanged();
				}
			}
		}

		public string NavBackAccessibilityText
		{
			get { return accessnavbacktext; }
			set
			{
				if (accessnavbacktext != value)
				{
					accessnavbacktext = value;
					OnPropertyChanged("NavBackAccessibilityText");
				}
			}
		}

		public string PageAccess
		{
			get { return pageaccess_m; }
			set
			{
				if (pageaccess_m != value)
				{
					pageaccess_m = value;
					OnPropertyChanged("PageAccess");
				}
			}
		}


		public ICommand OnBackCommand { get; protected set; }
		public ICommand OnProfileTapCommand { get; protected set; }

		/// <summary>
		/// The commands call these handlers, so an override changes what the back and profile taps
		/// do; the base versions only log.
		/// </summary>
		protected virtual void OnBack()
		{
			LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnBack (BaseViewModel) ");
		}
		protected virtual void OnProfileTap()
		{
			LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnProfileTap (BaseViewModel)");
		}

		protected virtual void OnPageAccessibilityChanged()
		{
		}


	}
}
