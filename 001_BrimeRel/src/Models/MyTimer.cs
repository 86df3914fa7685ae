/*
 * Arms a repeating Xamarin.Forms timer that, unless stopped first, reports a server-timeout
 * failure to a single typed result callback. Each constructor stores one callback plus an optional
 * command, and records the callback's declaring type and method name for logging and for
 * GetRequest. Start ticks once per interval: the first tick runs the command when one was given,
 * the tick counter lets the ticks pass until the third, and the third tick hands the stored
 * callback a result with Ok false and the translated "servertimeout" message, then stops. Stop
 * cancels the token source that the running tick loop captured, so the next tick ends the timer
 * without invoking any callback.
 */
using System;
using System.Threading;

using SQLite;
using Xamarin.Forms;


using Xamarin.Essentials;

using ObviFen;
using Device = Xamarin.Forms.Device;

namespace BrimeRel.Models {
	public class MyTimer {
		/// <summary>
		/// Interval between ticks; the timeout is reported on the third tick, so the total wait is
		/// about three times this value.
		/// </summary>
		private TimeSpan timespan;
		/// <summary>
		/// Replaced on each Stop; Start copies the current instance, so a running loop keeps
		/// testing the source that Stop cancels.
		/// </summary>
		private CancellationTokenSource cancellation;
		/// <summary>
		/// Each constructor sets just one of these callbacks; on timeout the first non-null one in
		/// Start's chain is invoked.
		/// </summary>
		private Action<AppInstallCheckJsonResult> endCheckAppInstall;
		private Action<LanguageJsonResult> endLanguage;
		private Action<CustomerJsonResult> endCustomerRequest;
		private Action<ObviFen.ProfilJsonResult> endProfilRequest;
		private Action<ObviFen.ProfilsListJsonResult> endProfilList;
		private Action<BaseJsonResult> endBaseRequest;
		private Action<DeviceJsonResult> endDeviceCheck;
		private Action<CareCategoryListJsonResult> endCategoryList;
		private Action<CaresListJsonResult> endCaresList;
		private Action<ActivityJsonResult> endActivityRequest;
		private Action<ActivitiesListJsonResult> endActivityList;
		private Action<PathologiesListJsonResult> endPathologiesList;
		private Action<FirmwareJsonResult> endRemoteFirmware;

		/// <summary>
		/// Optional action run on the first tick only; it is null when an overload that defaults it
		/// is used without it.
		/// </summary>
		private Action serverCmd;

		/// <summary>
		/// Callback name as declaring type plus "." plus method, e.g. type "X.Page" and method
		/// "OnDone" give "X.Page.OnDone"; emptied when the timer ends.
		/// </summary>
		private string callinfunction = "";
		/// <summary>
		/// Tick counter: values 0 and 1 let a tick pass, and at 2 the next tick reports the
		/// timeout.
		/// </summary>
		private int nbCalled = 0;
		/// <summary>
		/// Every constructor follows the same steps: store the callback, create a fresh
		/// cancellation source, record the callback name and keep servercmd. The callback must not
		/// be null, because its Method is read here.
		/// </summary>
		public MyTimer(TimeSpan timeSpan, Action<AppInstallCheckJsonResult> endCheckAppInstall, Action servercmd) {
			this.timespan = timeSpan;
			this.endCheckAppInstall = endCheckAppInstall;
			cancellation = new CancellationTokenSource();
			callinfunction = endCheckAppInstall.Method.DeclaringType?.ToString() + "." + endCheckAppInstall.Method.Name;
			serverCmd = servercmd;
		}

		public MyTimer(TimeSpan timeSpan, Action<LanguageJsonResult> endSetLanguage, Action servercmd) {
			this.timespan = timeSpan;
			this.endLanguage = endSetLanguage;
			cancellation = new CancellationTokenSource();
			callinfunction = endSetLanguage.Method.DeclaringType?.ToString() + "." + endSetLanguage.Method.Name;
			serverCmd = servercmd;
		}

		public MyTimer(TimeSpan timeSpan, Action<CustomerJsonResult> endCustomerRequest, Action servercmd) {
			this.timespan = timeSpan;
			this.endCustomerRequest = endCustomerRequest;
			cancellation = new CancellationTokenSource();
			callinfunction = endCustomerRequest.Method.DeclaringType?.ToString() + "." + endCustomerRequest.Method.Name;
			serverCmd = servercmd;
		}

		public MyTimer(TimeSpan timeSpan, Action<ObviFen.ProfilsListJsonResult> endProfilList, Action servercmd) {
			this.timespan = timeSpan;
			this.endProfilList = endProfilList;
			cancellation = new CancellationTokenSource();
			callinfunction = endProfilList.Method.DeclaringType?.ToString() + "." + endProfilList.Method.Name;
			serverCmd = servercmd;
		}

		/// <summary>
		/// servercmd may be omitted here; with it null, the first two ticks only wait.
		/// </summary>
		public MyTimer(TimeSpan timeSpan, Action<ObviFen.ProfilJsonResult> endProfilRequest, Action servercmd = null) {
			this.timespan = timeSpan;
			this.endProfilRequest = endProfilRequest;
			cancellation = new CancellationTokenSource();
			callinfunction = endProfilRequest.Method.DeclaringType?.ToString() + "." + endProfilRequest.Method.Name;
			serverCmd = servercmd;
		}

		public MyTimer(TimeSpan timeSpan, Action<BaseJsonResult> endBaseRequest, Action servercmd = null) {
			this.timespan = timeSpan;
			this.endBaseRequest = endBaseRequest;
			cancellation = new CancellationTokenSource();
			callinfunction = endBaseRequest.Method.DeclaringType?.ToString() + "." + endBaseRequest.Method.Name;
			serverCmd = servercmd;
		}

		public MyTimer(TimeSpan timeSpan, Action<ActivityJsonResult> endActivityRequest, Action servercmd = null) {
			this.timespan = timeSpan;
			this.endActivityRequest = endActivityRequest;
			cancellation = new CancellationTokenSource();
			callinfunction = endActivityRequest.Method.DeclaringType?.ToString() + "." + endActivityRequest.Method.Name;
			serverCmd = servercmd;
		}

		public MyTimer(TimeSpan timeSpan, Action<ActivitiesListJsonResult> endActivityList, Action servercmd) {
			this.timespan = timeSpan;
			this.endActivityList = endActivityList;
			cancellation = new CancellationTokenSource();
			callinfunction = endActivityList.Method.DeclaringType?.ToString() + "." + endActivityList.Method.Name;
			serverCmd = servercmd;
		}

		/// <summary>
		/// The parameter is stored in endDeviceCheck, and the name is then read back from that
		/// field.
		/// </summary>
		public MyTimer(TimeSpan timeSpan, Action<DeviceJsonResult> endDeviceSetParams, Action servercmd) {
			this.timespan = timeSpan;
			this.endDeviceCheck = endDeviceSetParams;
			cancellation = new CancellationTokenSource();
			callinfunction = endDeviceCheck.Method.DeclaringType?.ToString() + "." + endDeviceCheck.Method.Name;
			serverCmd = servercmd;
		}

		public MyTimer(TimeSpan timeSpan, Action<CareCategoryListJsonResult> endCategoryList, Action servercmd) {
			this.timespan = timeSpan;
			this.endCategoryList = endCategoryList;
			cancellation = new CancellationTokenSource();
			callinfunction = endCategoryList.Method.DeclaringType?.ToString() + "." + endCategoryList.Method.Name;
			serverCmd = servercmd;
		}

		public MyTimer(TimeSpan timeSpan, Action<CaresListJsonResult> endCaresList, Action servercmd) {
			this.timespan = timeSpan;
			this.endCaresList = endCaresList;
			cancellation = new CancellationTokenSource();
			callinfunction = endCaresList.Method.DeclaringType?.ToString() + "." + endCaresList.Method.Name;
			serverCmd = servercmd;
		}

		public MyTimer(TimeSpan timeSpan, Action<PathologiesListJsonResult> endPathologiesList, Action servercmd) {
			this.timespan = timeSpan;
			this.endPathologiesList = endPathologiesList;
			cancellation = new CancellationTokenSource();
			callinfunction = endPathologiesList.Method.DeclaringType?.ToString() + "." + endPathologiesList.Method.Name;
			serverCmd = servercmd;
		}

		public MyTimer(TimeSpan timeSpan, Action<FirmwareJsonResult> endRemoteFirmware, Action servercmd) { 
			this.timespan = timeSpan;
			this.endRemoteFirmware = endRemoteFirmware;
			cancellation = new CancellationTokenSource();
			callinfunction = endRemoteFirmware.Method.DeclaringType?.ToString() + "." + endRemoteFirmware.Method.Name;
			serverCmd = servercmd;
		}
		/// <summary>
		/// Device.StartTimer runs the lambda on the UI thread after each interval and keeps
		/// repeating while it returns true.
		/// </summary>
		public void Start() {
			// The local copy matters: Stop swaps the field for a new source and cancels the old
			// one, which is the one held here.
			CancellationTokenSource cts = cancellation;
			Device.StartTimer(timespan, () => {
				// After Stop, the next tick clears the callback references and the name, then
				// returns false without reporting a timeout.
				if (cts.IsCancellationRequested) {
					endCheckAppInstall = null;
					endCustomerRequest = null;
					endProfilRequest = null;
					endBaseRequest = null;
					endDeviceCheck = null;
					endCaresList = null;
					endActivityRequest = null;
					endActivityList = null;
					endPathologiesList= null;
					endLanguage = null;
					endCategoryList = null;
					callinfunction = "";
					return false;
				}
				// Trace with serverCmd: tick 1 invokes it (nbCalled 0 to 1), tick 2 waits (1 to
				// 2), tick 3 times out. Without it, ticks 1 and 2 wait and tick 3 times out.
				if ((serverCmd != null)&&(nbCalled==0)) {
					App.Log.Info("MyTimer", "serverTimeout, serverCmd.Invoke!:" + callinfunction);
					nbCalled++;
					serverCmd.Invoke();
					return true;
				} else if (nbCalled < 2) {
					App.Log.Info("MyTimer", "serverTimeout, wait again:" + callinfunction);
					nbCalled++;
					return true;
				}
				// Only the first non-null callback in this chain receives the failed result, and
				// it is then cleared so it cannot fire twice.
				App.Log.Info("MyTimer", "serverTimeout, timeout :" + callinfunction);
				if (endCheckAppInstall != null) {
					endCheckAppInstall(new AppInstallCheckJsonResult { Ok = false, Msg = ServerTraduction.GetValue("servertimeout") });
					endCheckAppInstall = null;
				} else if (endCustomerRequest != null) {
					endCustomerRequest(new CustomerJsonResult { Ok = false, Msg = ServerTraduction.GetValue("servertimeout") });
					endCustomerRequest = null;
				} else if (endProfilRequest != null) {
					endProfilRequest(new ObviFen.ProfilJsonResult { Ok = false, Msg = ServerTraduction.GetValue("servertimeout") });
					endProfilRequest = null;
				} else if (endProfilList != null) {
					endProfilList(new ObviFen.ProfilsListJsonResult { Ok = false, Msg = ServerTraduction.GetValue("servertimeout") });
					endProfilList = null;
				} else if (endBaseRequest != null) {
					endBaseRequest(new ObviFen.BaseJsonResult { Ok = false, Msg = ServerTraduction.GetValue("servertimeout") });
					endBaseRequest = null;
				} else if (endDeviceCheck != null) {
					endDeviceCheck(new ObviFen.DeviceJsonResult { Ok = false, Msg = ServerTraduction.GetValue("servertimeout") });
					endDeviceCheck = null;
				}else if (endCategoryList != null) {
					endCategoryList(new ObviFen.CareCategoryListJsonResult { Ok = false, Msg = ServerTraduction.GetValue("servertimeout") });
					endCategoryList = null;
				} else if (endCaresList != null) {
					endCaresList(new ObviFen.CaresListJsonResult { Ok = false, Msg = ServerTraduction.GetValue("servertimeout") });
					endCaresList = null;
				} else if (endActivityRequest != null) {
					App.Log.Info("MyTimer", "serverTimeout, endActivityRequest : "+ endActivityRequest.Method.Name);
					endActivityRequest(new ObviFen.ActivityJsonResult { Ok = false, Msg = ServerTraduction.GetValue("servertimeout") });
					endActivityRequest = null;
				} else if (endActivityList != null) {
					endActivityList(new ObviFen.ActivitiesListJsonResult { Ok = false, Msg = ServerTraduction.GetValue("servertimeout") });
					endActivityList = null;
				} else if (endPathologiesList != null) { 
					endPathologiesList(new ObviFen.PathologiesListJsonResult { Ok = false, Msg = ServerTraduction.GetValue("servertimeout") });
					endPathologiesList = null;
				} else if (endLanguage != null) {
					endLanguage(new ObviFen.LanguageJsonResult { Ok = false, Msg = ServerTraduction.GetValue("servertimeout") });
					endLanguage = null;
				} else if (endRemoteFirmware != null) {
					endRemoteFirmware(new ObviFen.FirmwareJsonResult { Ok = false, Msg = ServerTraduction.GetValue("servertimeout") });
					endRemoteFirmware = null;
				} 
				
				// Clearing the name makes GetRequest return empty once the timeout has been
				// reported; returning false stops the timer.
				callinfunction = "";
				return false;
			});
			


		}

		/// <summary>
		/// Interlocked.Exchange installs a fresh source atomically and cancels the previous one; a
		/// running loop notices this on its next tick, not at once.
		/// </summary>
		public void Stop() {
			Interlocked.Exchange(ref cancellation, new CancellationTokenSource()).Cancel();
		}

		/// <summary>
		/// Gives the recorded callback name, or an empty string after the timer has timed out or
		/// seen cancellation.
		/// </summary>
		public string GetRequest() {
			return callinfunction;
		}
	}
}
