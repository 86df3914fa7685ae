/*
 * Builds the sex and pathology option lists, where each item pairs a translated label with a
 * radio-button image loaded from the current theme's embedded resources. The static constructor
 * fills both lists with every option unchecked and leaves out the blank key-0 entry. The Update
 * methods clear and refill a list in place and check the item whose label equals the given text.
 * Because the lists are ObservableCollections that are refilled rather than replaced, observers
 * get change notifications.
 */
using System.Collections.Generic;
using System.Reflection;

using System.Collections.ObjectModel;


namespace BrimeRel.Models {
	/// <summary>
	/// One option row: its label and an image showing whether it is checked.
	/// </summary>
	public class ProfilModelItem {
		public string ItemText {
			get;
			set;
		}
		public Xamarin.Forms.ImageSource ImageState {
			get;
			set;
		}

		public ProfilModelItem() { }

	}

	public class ProfilModel {
		/// <summary>
		/// Resource prefix "BrimeRel.Images." plus the theme file; each Update recomputes it, so a
		/// theme change shows on the next rebuild.
		/// </summary>
		static string ModelEmbbededImageLocation = "";

		public enum Sexes {
			NONE,
			MALE,
			FEMALE
		}
		/// <summary>
		/// The labels are translated once, at type initialisation; key 0 is a blank placeholder
		/// matching Sexes.NONE and is left out of the lists.
		/// </summary>
		public static Dictionary<int, string> SexDictionary
			= new Dictionary<int, string>() { { 0, "  " }, { 1, ServerTraduction.GetValue("male") }, { 2, ServerTraduction.GetValue("female") } };

		public static ObservableCollection<ProfilModelItem> SexList { get; private set; }


		public enum Pathologies {
			NONE,
			PATHOLOGIE_1,
			PATHOLOGIE_2,
			PATHOLOGIE_3,
			PATHOLOGIE_4,
			PATHOLOGIE_5,
			PATHOLOGIE_6

		}
		/// <summary>
		/// The keys line up with the Pathologies enum values; key 0 matches NONE and is skipped
		/// when the list is built.
		/// </summary>
		public static Dictionary<int, string> PathologyDictionary
		 = new Dictionary<int, string>() { { 0, "  " },
			 { 1,ServerTraduction.GetValue("pathology1")},
			 { 2, ServerTraduction.GetValue("pathology2") },
			 { 3, ServerTraduction.GetValue("pathology3")},
			 { 4, ServerTraduction.GetValue("pathology4")},
			 { 5, ServerTraduction.GetValue("pathology5") },
			 { 6, ServerTraduction.GetValue("pathology6")},};

		public static ObservableCollection<ProfilModelItem> PathologyList { get; private set; }

		/// <summary>
		/// Maps the checked state to the image file name that is appended to the resource prefix.
		/// </summary>
		public static Dictionary<bool, string> radioImageDictionary
			= new Dictionary<bool, string>() { { true, "radioCheckMark.png" }, { false, "radioUncheckMark.png" } };

		static ProfilModel() {

			ModelEmbbededImageLocation = "BrimeRel.Images." + Themes.ThemeManager.CurrentThemeFile();

			SexList = new ObservableCollection<ProfilModelItem>();
			string imagesource = "";
			foreach (KeyValuePair<int, string> keyValuePair in ProfilModel.SexDictionary) {
				if (keyValuePair.Key != (int)ProfilModel.Sexes.NONE) {
					// For a theme file T this yields "BrimeRel.Images.T.radioUncheckMark.png".
					imagesource = string.Format("{0}.{1}", ModelEmbbededImageLocation, radioImageDictionary[false]);
					ProfilModelItem pmi = new ProfilModelItem { ItemText = keyValuePair.Value, ImageState = Xamarin.Forms.ImageSource.FromResource(imagesource, typeof(ImageResourceExtension).GetTypeInfo().Assembly) };
					SexList.Add(pmi);
				}
			}


			PathologyList = new ObservableCollection<ProfilModelItem>();
			foreach (KeyValuePair<int, string> keyValuePair in ProfilModel.PathologyDictionary) {
				if (keyValuePair.Key != (int)ProfilModel.Pathologies.NONE) {
					// This reuses the unchecked image path set in the sex loop, so every pathology
					// also starts unchecked.
					ProfilModelItem pmi = new ProfilModelItem { ItemText = keyValuePair.Value, ImageState = Xamarin.Forms.ImageSource.FromResource(imagesource, typeof(ImageResourceExtension).GetTypeInfo().Assembly) };
					PathologyList.Add(pmi);
				}
			}


		}
		public static void UpdateSexList(string selectedvalue) {
			SexList.Clear();
			ModelEmbbededImageLocation = "BrimeRel.Images." + Themes.ThemeManager.CurrentThemeFile();
			foreach (KeyValuePair<int, string> keyValuePair in ProfilModel.SexDictionary) {
				string imagesource = "";
				if (keyValuePair.Key != (int)ProfilModel.Sexes.NONE) {

					// Matching compares translated label text, so selectedvalue must be the
					// displayed label; if nothing matches, every item is left unchecked.
					if (keyValuePair.Value == selectedvalue) {
						imagesource = string.Format("{0}.{1}", ModelEmbbededImageLocation, radioImageDictionary[true]);
					} else {
						imagesource = string.Format("{0}.{1}", ModelEmbbededImageLocation, radioImageDictionary[false]);
					}
					ProfilModelItem pmi = new ProfilModelItem { ItemText = keyValuePair.Value, ImageState = Xamarin.Forms.ImageSource.FromResource(imagesource, typeof(ImageResourceExtension).GetTypeInfo().Assembly) };

					SexList.Add(pmi);
				}
			}

		}
		/// <summary>
		/// Performs the same rebuild as UpdateSexList, applied to the pathology list.
		/// </summary>
		public static void UpdatePathologyList(string selectedvalue) {
			PathologyList.Clear();
			ModelEmbbededImageLocation = "BrimeRel.Images." + Themes.ThemeManager.CurrentThemeFile();
			foreach (KeyValuePair<int, string> keyValuePair in ProfilModel.PathologyDictionary) {
				string imagesource = "";
				if (keyValuePair.Key != (int)ProfilModel.Pathologies.NONE) {

					if (keyValuePair.Value == selectedvalue) {
						imagesource = string.Format("{0}.{1}", ModelEmbbededImageLocation, radioImageDictionary[true]);
					} else {
						imagesource = string.Format("{0}.{1}", ModelEmbbededImageLocation, radioImageDictionary[false]);
					}
					ProfilModelItem pmi = new ProfilModelItem { ItemText = keyValuePair.Value, ImageState = Xamarin.Forms.ImageSource.FromResource(imagesource, typeof(ImageResourceExtension).GetTypeInfo().Assembly) };

					PathologyList.Add(pmi);
				}
			}

		}
	}
}
