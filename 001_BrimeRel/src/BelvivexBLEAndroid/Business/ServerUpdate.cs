/*
 * Synchronizes the app with the server through a fixed chain of steps: install check, language,
 * login, profiles, selected device, then care categories. UpdateSA reads the shared
 * sa_updateStatus and starts the step after the last one that finished. Each step runs on a
 * background task and, on success, sets sa_updateStatus to its own state and calls UpdateSA again,
 * so the steps run one after another rather than in parallel. A failed server reply or an
 * exception logs and returns without advancing, so the next UpdateSA call retries the same step.
 * ResetStatus puts the chain back at its start.
 */
using System;
using System.Threading.Tasks;
using ObviFen;
using ObviFen.Entity;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace BrimeRel.Models
{
	public static class SA_ServerUpdate
	{
		/// <summary>
		/// Names the last finished step of the chain; UpdateSA maps each value to the step that
		/// follows it, and Cares, the last one, maps to no step.
		/// </summary>
		public enum eUpdateState
		{
			None =0,
			CheckApp,
			Language,
			Login,
			Profile,
			Device,
			Cares,
		};
		/// <summary>
		/// Shared by all steps and UpdateSA; within a run it only moves forward, and only
		/// ResetStatus sets it back.
		/// </summary>
		static eUpdateState sa_updateStatus = eUpdateState.None;
		readonly static string SA_TAG = "SA_ServerUpdate";
		/// <summary>
		/// Queue of server-deleted profiles found during the reverse pass of UpdateProfiles; it is
		/// drained after that pass so ProfileList is not shrunk while being walked by index.
		/// </summary>
		static List<User> UsertoDelete = new List<User>();

		/// <summary>
		/// Fallback PID values written to the device's stored params when the server sends some
		/// params but not these keys.
		/// </summary>
		readonly static string DEFAULT_P = "0.5";
		readonly static string DEFAULT_I = "3";

		/// <summary>
		/// Last step: fetches the care categories for the selected device, merges them into the
		/// local database, and removes local categories and cares the server no longer lists. Only
		/// a non-empty category list advances the state to Cares.
		/// </summary>
		public static void  UpdateCares()
		{	
			Task.Run(async () =>
				{
					try
					{
						// Reads App.selectedDevice.Id.Value, so this step needs a selected device
						// with an Id.
						var cr =await App.com.CareCategoryList(App.selectedDevice.Id.Value);
						if(!cr.Ok)
						{
							LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"failed to update category");
							return;
						}

						List<CareCategory> listcare =cr.CareCategories;

						if (listcare != null &&
							listcare.Count > 0)
						{
							
							foreach (CareCategory data in listcare)
							{
								// Categories without an Id or with no cares are neither saved nor
								// cleaned up here, yet they still count in listcare.Count below.
								if (data.Id != null &&
									data.Cares!= null &&
									data.Cares.Count > 0)
								{
									
									Category tmp = new Category
									{
										CategoryID= data.Id.Value, 
										Name = data.Name,
										ImgBase64 = data.Img,
										ListCare = new List<BelvivexCare>(),
									};
									


									LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"Category ID : " + data.Id.Value);
									foreach (Care c in data.Cares)
									{
										// A care is kept only with an Id, at least two care
										// points, at least one time entry and a category Id;
										// BelvivexCare.CareToBelvivexCare may still reject it by
										// returning null.
										if (c.Id != null &&
											c.CarePoints != null &&
											c.CarePoints?.Count >= 2 &&
											c.Times != null &&
											c.Times?.Count != 0 &&
											c.CareCategory.Id != null)
										{
											BelvivexCare tmpcare = BelvivexCare.CareToBelvivexCare(c);

											if (tmpcare != null)
											{
												tmp.ListCare.Add(tmpcare);
											}
										}
									}
									List<BelvivexCare> tmpcarelist =App.localdb.GetBelvivexCaresFromCatID(data.Id.Value);
									// Local cleanup runs only when the local count for this
									// category exceeds the server's raw care count, filtered-out
									// cares included. For example, 5 local against 3 on the server
									// deletes every local care whose SessionID is not among the 3
									// server Ids; 3 local against 5 on the server deletes nothing.
									if (tmpcarelist == null ||
										tmpcarelist.Count != data.Cares.Count)
									{//some care are missing on server or in local db
										if (tmpcarelist != null && tmpcarelist.Count > data.Cares.Count)
										{//some care are to delete from local db

											for (int z =0; z < tmpcarelist.Count; z++)
											{
												if (data.Cares.FindIndex(x => x.Id.Value == tmpcarelist[z].SessionID) < 0)
												{
													App.localdb.DeleteBelvivexCare(tmpcarelist[z]);
												}
											}
										}


									}

									// Saves the category with only the cares that passed the
									// filter above.
									App.localdb.SaveModifCategory(tmp);
								}
							}


							List<Category> tmpcheck =App.localdb.GetCategory();
							// Same rule one level up: local categories are pruned only when there
							// are more of them than the server returned, matching CategoryID
							// against the server category Ids.
							if (tmpcheck == null ||
								tmpcheck.Count != listcare.Count)
							{
								//some category are missing on server or in local db
								if (tmpcheck != null && tmpcheck.Count > listcare.Count)
								{
									//some category are to delete from local db
									for (int z =0; z < tmpcheck.Count; z++)
									{
										if (listcare.FindIndex(x => x.Id.Value == tmpcheck[z].CategoryID) < 0)
										{
											App.localdb.DeleteCategory(tmpcheck[z]);
										}
									}
								}
							}

							// The database is flushed once after all categories, then the chain
							// advances; with state Cares, UpdateSA starts no further step.
							App.localdb.SaveDB();
							sa_updateStatus = eUpdateState.Cares;
							UpdateSA();
						}
					}
					catch (Exception ex)
					{	
						LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"failed to update category : " + ex.ToString());
					}
				});
			
		}

		/// <summary>
		/// First step: reports the install and device details with the fixed language "gb", stores
		/// the returned upgrade flag, URLs and translations, and advances the state.
		/// </summary>
		public static void UpdateCheckApp()
		{
			Task.Run(async () =>
			{
				try {
					var co =await App.com.AppInstallCheck(App.appParam.GUID, App.appParam.Manufacturer, App.appParam.OS, App.appParam.Model, App.appParam.Height, App.appParam.Width, App.appParam.AppVersion, "gb");
					if(!co.Ok)
					{
						LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"failed to update checkapp");
						return;

					}
					LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"AppInstallCheck ok, url : " + ObviFen.BeldarioServerCom.UrlBase);

					// Only a true MustUpgrade sets the flag; a false or null value leaves an
					// earlier YES in place.
					if(co.MustUpgrade == true)
					{
						App.appParam.IsUpdateRequired = AppParam.UpgradeState.YES;
					}
					if (co.Ok)
					{
						try
						{
							// The dictionary indexer throws if any of these three keys is missing;
							// the inner catch then logs a warning and the state is not advanced.
							App.appParam.SAVPhone = co.Urls["sav_phone"];
							App.appParam.UserGuideUrl = co.Urls["user_manual"];
							App.appParam.ShopUrl = co.Urls["buy"];
							App.appParam.LogLevel = co.Debug;

							string json = "";
							json = JsonConvert.SerializeObject(co.Translations);

							String json_urls = "";
							json_urls = JsonConvert.SerializeObject(co.Urls);

							ParamInfo info = App.localdb.GetParamInfo();
							if(info!= null)
							{
								// The server's translations and URLs are always kept as the
								// defaults; they also become the active ones only when the app
								// language is "gb" or "en", since they were requested in "gb".
								info.DefaultTraduction = json;
								info.DefaultUserUrls  = json_urls;

								if (App.appParam.Langue == "gb" || App.appParam.Langue == "en")
								{
									info.NativeLang = App.appParam.Langue;
									info.Traduction = json;
									info.UserUrls = json_urls;
									
								}
								// A return below 1 counts as a failed save; the database is only
								// flushed after a successful one.
								if (App.localdb.SaveModifParamInfo(info) < 1)
								{
									LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"EndCheckAppInstall: failed to update paraminfo into localdb");
								}
								else
								{
									App.localdb.SaveDB();
								}
								// For "gb" or "en" the state jumps to Language, so UpdateSA skips
								// UpdateLanguage and goes straight to login; other languages run
								// UpdateLanguage next. If no ParamInfo row exists, the state stays
								// put.
								if (App.appParam.Langue == "gb" || App.appParam.Langue == "en")
								{
									sa_updateStatus = eUpdateState.Language;
								}
								else
								{
									sa_updateStatus = eUpdateState.CheckApp;

								}
								UpdateSA();
							}
						}
						catch (Exception ex)
						{
							LoggerHelper.Log(LoggerHelper.eLogLevel.Warn,SA_TAG, "Failed to get Urls : " + ex.ToString());
						}

					}
				} catch(Exception ex)
				{
					LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"failed to update checkapp : " + ex.ToString());
				}
			});
		}
		/// <summary>
		/// Second step: fetches translations and URLs for the app language and stores them as the
		/// active ones in ParamInfo.
		/// </summary>
		public static void UpdateLanguage()
		{
			Task.Run(async () =>
				{
					try
					{
						string language=App.appParam.Langue;
						// Any language code containing "TW" is sent as "tw".
						if (language.Contains("TW"))
						{
							language = "tw";
						}
						var co = await App.com.LanguageSet(language);
						if(!co.Ok)
						{
							LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"failed to update language");
							return;
						}

						// Without both translations and URLs the step neither saves nor advances.
						// Unlike the install check, the state advances here even when no ParamInfo
						// row exists.
						if (co.Translations !=null &&
						    co.Urls != null)
						{
							
							
							string json = "";
							string json_urls = "";
							if (co.Urls != null)
							{
								json_urls = JsonConvert.SerializeObject(co.Urls);
							}
							if (co.Translations != null)
							{
								json = JsonConvert.SerializeObject(co.Translations);
								
							}
							
							ParamInfo info = App.localdb.GetParamInfo();
							if(info != null)
							{
								info.NativeLang = App.appParam.Langue;
								info.Traduction = json;
								info.UserUrls = json_urls;
								info.NativeLang = App.appParam.Langue;
								if (App.localdb.SaveModifParamInfo(info) < 1)
								{
									LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"EndSetDefaultLanguage: failed to save language");
								}
								else
								{
									App.localdb.SaveDB();
								}
							}

							sa_updateStatus = eUpdateState.Language;
							UpdateSA();


						}
					}catch(Exception ex)
					{
						LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"failed to update language : " + ex.ToString());

					}
				});
		}
		/// <summary>
		/// Third step: logs in with the current account, decrypting the stored password with
		/// App.secretkey first, and marks the user as logged in on success.
		/// </summary>
		public static void UpdateLogin()
		{
			Task.Run(async () =>
			{
				try
				{
						var co = await App.com.Login(App.currentAccount.Email, Crypto.DESDecrypt(App.currentAccount.Password, App.secretkey));
						if(!co.Ok)
						{
							LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"failed to update login");
							return;
						}
						App.isUserLogged = true;

						sa_updateStatus = eUpdateState.Login;
						UpdateSA();
				}catch(Exception ex)
				{
					LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"failed to update login : " + ex.ToString());
				}
			});
		}
		/// <summary>
		/// Fourth step: two-way merge of the account's profiles. Each server profile is matched to
		/// the local ProfileList by ID and the newer side wins; then each local profile missing on
		/// the server is either pushed to the server or removed locally. The state advances even
		/// when the server returns no profiles.
		/// </summary>
		public static void UpdateProfiles()
		{
			Task.Run(async () =>
				{
					try {
						var co = await App.com.ProfilsList();
						if(!co.Ok)
						{
							LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"failed to update profiles");
							return;
						}
						List<Profil> profils = co.Profils;
						if (profils != null &&
						    profils.Count > 0)
						{
							
							foreach (Profil profil in profils)
							{
								LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"EndProfilList :" + profil.Firstname);

								if (profil.Id != null)
								{


									// Builds the server's version of the profile with empty height
									// and weight and zero sex and pathology, overwritten below
									// only for values the server sent.
									User tmp = new User
									{
										LastName= profil.Lastname, 
										FirstName = profil.Firstname,
										ID = profil.Id.Value,
										Height ="",
										Weight = "",
										Sexe = 0,
										Pathology = 0,
										AccountID= App.currentAccount.ID,
										AcceptationCLUF = true,
										ModificationDate = 0,
										ServerID = true,
										ApkDeleted = false,
									};
									if (profil.Size != null)
									{
										tmp.Height = profil.Size.ToString();
									}
									if (profil.Weight != null)
									{
										tmp.Weight = profil.Weight.ToString();
									}
									if (profil.Sex != null)
									{
										tmp.Sexe = profil.Sex.Value;
									}
									if (profil.Pathology != null &&
										profil.Pathology.Id != null)
									{
										tmp.Pathology = profil.Pathology.Id.Value;

									}
									// Both sides store ModificationDate as ticks elapsed since
									// App.DateRef, so the values compare directly.
									tmp.ModificationDate = profil.DateUpd.Ticks - App.DateRef.Ticks;
									// The loop below is a linear search of ProfileList by ID; on a
									// match, setting i to Count ends it.
									bool userfound =false;
									//find if user exist in apk
									for (int i = 0; i < App.currentAccount.ProfileList.Count; i++)
									{
										User olduser = App.currentAccount.ProfileList[i];
										if (olduser.ID == tmp.ID)
										{
											userfound =true;
											if (User.HaveSameInfo(tmp, olduser))
											{
												LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"EndProfilList :" + profil.Firstname + "no modif");
											}
											else
											{
												
												// A strictly newer server date overwrites the local
												// record; with equal dates the local copy wins and
												// is pushed to the server.
												if (tmp.ModificationDate > olduser.ModificationDate)
												{
													LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"EndProfilList :" + profil.Firstname + "modif on server  are more recent => take it (2)");

													//modif local user and localdb 
													App.localdb.SaveModifUser(tmp);
												}
												else
												{
													LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"EndProfilList :" + profil.Firstname + "modif on local are recent => update server");

													// Without Internet access the push is skipped, and
													// the differing profile stays unsynchronized until a
													// later run.
													if(Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet)
													{
														int? height =null;
														int? weight = null;

														// Height and weight are stored as strings; an empty
														// string means unknown and is sent as null.
														if (App.currentAccount.ProfileList[i].Height != "")
														{
															height = Int32.Parse(App.currentAccount.ProfileList[i].Height);
														}
														if (App.currentAccount.ProfileList[i].Weight != "")
														{
															weight = Int32.Parse(App.currentAccount.ProfileList[i].Weight);
														}

														string firstname= App.currentAccount.ProfileList[i].FirstName;
														string lastname= App.currentAccount.ProfileList[i].LastName;
														int sex= App.currentAccount.ProfileList[i].Sexe;
														int pathology= App.currentAccount.ProfileList[i].Pathology;
														int userid = App.currentAccount.ProfileList[i].ID;
														try
														{
															// Unlike the creation call further down, which
															// passes null, this call passes the existing profile
															// ID.
															var me = await App.com.ProfilEdition(firstname, lastname, userid, null, sex, height, weight, pathology);

															if (!me.Ok)
															{
																LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"Server update failed for UserID:" + App.currentAccount.ProfileList[i].ID);
															}
														}
														catch (Exception ex1)
														{
															LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"Server update failed for UserID:" + App.currentAccount.ProfileList[i].ID);

														}
													}
												}
											}
											i = App.currentAccount.ProfileList.Count;
										}
									}

									if (userfound == false)
									{//user exist on server but not known in app
										LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"EndProfilList :" + profil.Firstname + "not found on local");

										// A server profile missing from ProfileList may be one the
										// user deleted in the app that is still held locally as
										// deleted.
										User userApkDeleted = App.localdb.GetUserApkDeleted(tmp.ID);
										if (userApkDeleted != null)
										{
											LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"EndProfilList :" + profil.Firstname + "was deleted on local");
														
											// If the server changed it after the local deletion,
											// the profile is restored locally; otherwise the
											// deletion is sent to the server when online, and its
											// result and errors are ignored.
											if(userApkDeleted.ModificationDate < tmp.ModificationDate)
											{
												tmp.ApkDeleted = false;
												if (App.localdb.SaveModifUser(tmp) < 1)
												{
													LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"EndProfilList :" + profil.Firstname + "failed to save/update into local base");
												}
											}
											else
											{
												if(Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet)
												{
													try
													{
														var wait = await App.com.ProfilDeletion(tmp.ID);
													}catch(Exception ex1)
													{
														
													}
												}

											}

										}
										else
										{											
											LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"EndProfilList :" + profil.Firstname + "was created on server");
											// Otherwise the profile is new from the server and is
											// saved locally.
											if (App.localdb.SaveModifUser(tmp) < 1)
											{
												LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"Failed et save new user on server into local database");
											}

										}
										
									}
								}

							}
							LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"EndProfilList : compare with locale db");

							// Reverse pass over local profiles whose ID appears in no server
							// profile.
							for (int i =0; i < App.currentAccount.ProfileList.Count; i++)
							{
								bool found =false;
								for(int j =0; j < profils.Count; j++)
								{
									if (profils[j].Id.Value == App.currentAccount.ProfileList[i].ID)
									{
										found = true;
										j = profils.Count;
									}
								}
								if (found == false)
								{
									LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"EndProfilList : unknown : " + App.currentAccount.ProfileList[i].FirstName);
									// ServerID false marks a profile created in the app and not
									// yet on the server, so it is created there with a null ID
									// when online. ServerID true means the server had it and
									// dropped it, so it is deleted locally.
									if(App.currentAccount.ProfileList[i].ServerID == false)
									{
										LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"EndProfilList : created by apk");
										if(Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet)
										{
											//create profile on server

											try
											{
												int? height = App.currentAccount.ProfileList[i].Height != "" ? Int32.Parse(App.currentAccount.ProfileList[i].Height) : (int?)null;

												int? weight = App.currentAccount.ProfileList[i].Weight != "" ? Int32.Parse(App.currentAccount.ProfileList[i].Weight) : (int?)null;

												await App.com.ProfilEdition(App.currentAccount.ProfileList[i].FirstName, App.currentAccount.ProfileList[i].LastName, null, null, App.currentAccount.ProfileList[i].Sexe, height,weight,App.currentAccount.ProfileList[i].Pathology);
											}
											catch (Exception ex)
											{
												LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"EndProfilList : failed to save profile to server: " + ex.ToString());
											}
										}


									}
									else 
									{
										LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"EndProfilList : deleted by server");

										App.localdb.DeleteUserWithID(App.currentAccount.ProfileList[i]);
										UsertoDelete.Add(App.currentAccount.ProfileList[i]);

									}

								}
							}
							// Drains the queue from the front: each queued profile is removed from
							// ProfileList by ID and from the database, with a log line when either
							// removal finds nothing.
							while (UsertoDelete.Count > 0)
							{
								int j =App.currentAccount.ProfileList.FindIndex(delegate (User x) { return x.ID == UsertoDelete[0].ID; });
								if (j < 0)
								{
									LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"EndProfilList : failed to suppress from ProfileList (not found)" + UsertoDelete[0].FirstName);
								}
								else
								{
									App.currentAccount.ProfileList.RemoveAt(j);
								}
								if (App.localdb.DeleteUserWithID(UsertoDelete[0]) < 1)
								{
									LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"EndProfilList : failed to delete from locale db " + UsertoDelete[0].FirstName);
								}
								UsertoDelete.RemoveAt(0);
							}
						}
						// This also runs when the server list was empty, so the chain still
						// advances.
						App.localdb.SaveDB();
						sa_updateStatus = eUpdateState.Profile;
						UpdateSA();
							
					}
					catch(Exception ex)
					{
						LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"failed to update profiles : " + ex.ToString());
					}
				});
		}
		/// <summary>
		/// Fifth step: checks the selected device with the server by MAC address and firmware,
		/// reconciles its usage counter, saves the device, and stores any device params the server
		/// sent.
		/// </summary>
		public static void UpdateDevice()
		{
			Task.Run(async () =>
				{
					try
					{
						var o =await App.com.DeviceCheck(App.selectedDevice.MacAddress , App.appParam.Firmware);

						if(!o.Ok)
						{
							LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"failed to update device");
							return;
						}
						// Usage is reconciled only when the device already exists in the local
						// database.
						MyBelvivexDevice olddevice = App.localdb.GetBelvivexDevicesFromMAC(App.selectedDevice.MacAddress);
						if (olddevice != null)
						{
							long olsUsure = olddevice.RealTimeUsageInSeconds;
							// shift is the usage total recorded in server.txt. Example: local 1000
							// s, server 700 s and shift 200 s give 900 < 1000, so unless
							// SessionPage is showing, App.selectedDevice takes the server's 700.
							long shift = GetShiftUsure();
							LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"EndDevicesCheck : olddeviceusure = " + olsUsure + "  server usure = " + App.selectedDevice.RealTimeUsageInSeconds + "  shift = " + shift);
							if ((shift + o.Device.RealTimeUsageInSeconds) < olsUsure &&
								Views.CustomViewExtensions.GetCurrentPage().ToString() != "SessionPage"
							)
							{
								App.selectedDevice.RealTimeUsageInSeconds = o.Device.RealTimeUsageInSeconds;
							}
							olddevice.BusinessPlan = o.Device.Contract.BusinessPlan;
						}
						
						// The saved record is built from App.selectedDevice, not from olddevice.
						if(App.localdb.SaveModifBelvivexDevice(MyBelvivexDevice.FromServerDeviceTomyBelvivexDevice(App.selectedDevice)) < 1)
						{
							LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"failed to save device into database");
						}


						// Params are written only if the server sent at least one of these keys.
						// The stored row for the MAC is updated, or created if absent, and each
						// missing key gets its default ("False" for audio).
						if (o.Device.Params.ContainsKey("audio") ||
							o.Device.Params.ContainsKey("PID_P") ||
							o.Device.Params.ContainsKey("PID_I"))
						{
							DeviceNewParams p =App.localdb.GetDeviceNewParamsFromMac(o.Device.MacAddress);
							if (p == null)
							{
								p=new DeviceNewParams();
								p.MAC =o.Device.MacAddress;
							}
							if (o.Device.Params.ContainsKey("audio") == true)
							{
								p.Audio =o.Device.Params["audio"] ;
							}
							else
							{
								p.Audio ="False";
							}
							if (o.Device.Params.ContainsKey("PID_P") == true)
							{
								p.P = o.Device.Params["PID_P"];
							}
							else
							{
								p.P = DEFAULT_P;
							}
							if (o.Device.Params.ContainsKey("PID_I") == true)
							{
								p.I = o.Device.Params["PID_I"];
							}
							else
							{
								p.I = DEFAULT_I;
							}
							if (App.localdb.SaveModifDeviceNewParams(p) < 1)
							{
								LoggerHelper.Log (LoggerHelper.eLogLevel.Info, SA_TAG,"failed to update device new params");
							}
						}

						App.localdb.SaveDB();
						
						sa_updateStatus = eUpdateState.Device;
						UpdateSA();
					}
					catch (Exception ex)
					{
						LoggerHelper.Log(LoggerHelper.eLogLevel.Info, SA_TAG, "failed to update device : " + ex.ToString());
					}
				});
		}

		/// <summary>
		/// Runs the step after the one recorded in sa_updateStatus. It does nothing unless the
		/// current page's name contains "RealHomePage" and App.com is set, so leaving that page
		/// halts the chain at its current state and a later call resumes there.
		/// </summary>
		public static void UpdateSA()
		{

			if(Views.CustomViewExtensions.GetCurrentPage().ToString().Contains("RealHomePage") == true &&
				App.com != null)
			{
				switch(sa_updateStatus)
				{
					case eUpdateState.None:
						{
							UpdateCheckApp();
						}
						break;
					case eUpdateState.CheckApp:
						{
							UpdateLanguage();
						}
						break;	
					case eUpdateState.Language:
						{
							UpdateLogin();
						}
						break;	

					case eUpdateState.Login:
						{
							UpdateProfiles();
						}
						break;	

					case eUpdateState.Profile:
						{
							UpdateDevice();
						}
						break;	

					case eUpdateState.Device:
						{
							UpdateCares();
						}
						break;
					// Cares ends the chain.
					default:
						break;

				}
			}

		}



		/// <summary>
		/// Sums usage shifts from server.txt in the app's file path: each line with at least six
		/// comma-separated fields adds its second-to-last field as an integer, so "a,b,c,d,e,120,x"
		/// adds 120. Lines that fail to parse are skipped, and a missing file gives 0.
		/// </summary>
		static long GetShiftUsure()
		{
			int shiftusure = 0;
			string path = System.IO.Path.Combine(App.myFileService.GetPath(), "server.txt");
			if (System.IO.File.Exists(path))
			{
				
				string line = "";
				System.IO.StreamReader reader = new System.IO.StreamReader(path);
				while ((line = reader.ReadLine()) != null)
				{
					string[] tabline = line.Split(',');

					if (tabline.Length >= 6)
					{
						try
						{
							
							shiftusure += System.Convert.ToInt32(tabline[tabline.Length - 2]);
							

						}
						catch(Exception ex)
						{

						}
					}

				}
				reader.Close();
			}
			return shiftusure;
		}

		static void FillCategoryFirstTime()
		{
			
		}

		/// <summary>
		/// Sets the chain back to its start, so the next UpdateSA begins again with the install
		/// check.
		/// </summary>
		public static void ResetStatus()
		{
			sa_updateStatus = eUpdateState.None;
		}

	}
}
