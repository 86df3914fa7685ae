/*
 * Wraps each server action of the app in a typed async method: each one packs its arguments into a
 * JObject, leaving out optional ones that are null or empty, and hands it to Post. Post tags the
 * object with the action name and an ajax flag, turns every value into a string and sends it as a
 * form through the inherited HttpCom transport. The JSON reply is deserialized into the requested
 * result type. When the reply is empty, cannot be parsed or the request throws, a fresh result
 * marked by SetConnectionError comes back instead, unless debug mode is on, in which case the
 * exception is rethrown. A single shared instance, created lazily by GetInstance from UrlBase and
 * Timeout, holds the HTTP client and its cookies across calls, while file downloads take a
 * separate path through Download and can be verified with CheckFile.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ObviFen.Resources;

namespace ObviFen
{
    /// <summary>
    /// The constructor is private, so GetInstance is the only way to obtain an instance from
    /// outside the class.
    /// </summary>
    public class BeldarioServerCom : HttpCom
    {
        /// <summary>
        /// Server address read the next time GetInstance builds an instance, so changing it has no
        /// effect until GetInstance(true) is called. It first goes through CheckRedirect, so a 301
        /// or 302 answer replaces it with the redirect target's scheme and host.
        /// </summary>
        public static string UrlBase = "";
        /// <summary>
        /// Request timeout in milliseconds, converted with TimeSpan.FromMilliseconds when the
        /// instance is built: 10000 gives a limit of 10 seconds per request.
        /// </summary>
        public static double Timeout = 10000;

        /// <summary>
        /// Shared instance. Replacing it drops the previous HttpClient together with its cookie
        /// container and any cookies the server had set.
        /// </summary>
        private static BeldarioServerCom _instance;

        /**
         *  USEFUL METHODS
         */
        #region Useful methods

        private BeldarioServerCom(string urlBase, TimeSpan timeout) : base(urlBase, timeout)
        {
        }

        /// <summary>
        /// All eight values are sent as given; unlike the optional arguments of later methods, none
        /// of them is left out when null or empty.
        /// </summary>
        public async Task<AppInstallCheckJsonResult> AppInstallCheck(string mobileId, string manufacturer, string os,
            string model, string screenHeight, string screenWidth, string appVersion, string isolang)
        {
            JObject parameters = new JObject
            {
                {"mobile_id", mobileId},
                {"manufacturer", manufacturer},
                {"os", os},
                {"model", model},
                {"screen_height", screenHeight},
                {"screen_width", screenWidth},
                {"app_version", appVersion},
                {"isolang", isolang}
            };
            return await Post<AppInstallCheckJsonResult>(parameters, Urls.AppInstallCheckAction);
        }

        /// <summary>
        /// level is stored as a JSON integer and becomes its decimal text when PostUrl flattens the
        /// parameters, so 3 is sent as "3".
        /// </summary>
        public async Task<BaseJsonResult> AppLogCreation(int level, string source, string message, string context)
        {
            JObject parameters = new JObject
            {
                {"level", level},
                {"source", source},
                {"message", message},
                {"context", context}
            };
            return await Post<BaseJsonResult>(parameters, Urls.AppLogCreationAction);
        }
        #endregion

        /**
         *  LANGUAGES
         */
        #region Languages section

        public async Task<LanguageJsonResult> LanguageSet(string isolang)
        {
            JObject parameters = new JObject
            {
                {"isolang", isolang}
            };
            return await Post<LanguageJsonResult>(parameters, Urls.LanguageSetAction);
        }

        public async Task<LanguageJsonResult> LanguageGet()
        {
            // Sends no fields of its own, but Post still adds the action and ajax entries, so the
            // form is never empty.
            JObject parameters = new JObject();
            return await Post<LanguageJsonResult>(parameters, Urls.LanguageGetAction);
        }
        #endregion

        /**
         *  CUSTOMER SECTION
         */
        #region Customer section

        public async Task<CustomerJsonResult> AccountCreation(string email, string firstname, string lastname,
            bool newsletter, string password, string passwordConfirmation)
        {
            // The newsletter flag is sent as the text "1" or "0" rather than as a boolean.
            JObject parameters = new JObject
            {
                {"email", email},
                {"firstname", firstname},
                {"lastname", lastname},
                {"newsletter", newsletter ? "1" : "0"},
                {"password", password},
                {"password_confirmation", passwordConfirmation}
            };
            return await Post<CustomerJsonResult>(parameters, Urls.AccountCreationAction);
        }

        public async Task<CustomerJsonResult> Login(string email, string password)
        {
            JObject parameters = new JObject
            {
                {"email", email},
                {"password", password}
            };

            return await Post<CustomerJsonResult>(parameters, Urls.LoginAction);
        }

        public async Task<CustomerJsonResult> AccountEdition(string email, string firstname, string lastname,
            bool newsletter,
            string actualPassword, string password = null, string passwordConfirmation = null)
        {
            JObject parameters = new JObject
            {
                {"email", email},
                {"firstname", firstname},
                {"lastname", lastname},
                {"actual_password", actualPassword},
                {"newsletter", newsletter ? "1" : "0"}
            };
            // The new password and its confirmation are optional: a null or empty value is left
            // out of the request rather than sent empty, while actual_password is always included.
            if (!string.IsNullOrEmpty(password))
            {
                parameters["password"] = password;
            }
            if (!string.IsNullOrEmpty(passwordConfirmation))
            {
                parameters["password_confirmation"] = passwordConfirmation;
            }
            return await Post<CustomerJsonResult>(parameters, Urls.AccountEditionAction);
        }

        #endregion

        /**
         *  PROFILS SECTIONS
         */
        #region Customer profils section

        public async Task<ProfilsListJsonResult> ProfilsList()
        {
            JObject parameters = new JObject();
            return await Post<ProfilsListJsonResult>(parameters, Urls.ProfilsListAction);
        }


        public async Task<ProfilJsonResult> ProfilEdition(string firstname, string lastname, int? id = null,
            DateTime? birthday = null,
            int? sex = null, int? size = null, int? weight = null, int? id_pathology = null)
        {
            JObject parameters = new JObject
            {
                {"firstname", firstname},
                {"lastname", lastname}
            };

            // Only firstname and lastname are always sent. Each nullable argument is added only
            // when it has a value, so leaving id null sends no id field at all.
            if (id != null)
            {
                parameters["id"] = id;
            }
            if (birthday != null)
            {
                // Unlike the activity methods, birthday is stored as a DateTime value and not as
                // preformatted text, so its form on the wire is whatever the string conversion in
                // PostUrl produces.
                parameters["birthday"] = birthday;
            }
            if (sex != null)
            {
                parameters["sex"] = sex;
            }
            if (size != null)
            {
                parameters["size"] = size;
            }
            if (weight != null)
            {
                parameters["weight"] = weight;
            }
            if (id_pathology != null)
            {
                parameters["id_pathology"] = id_pathology;
            }
            return await Post<ProfilJsonResult>(parameters, Urls.ProfilEditionAction);
        }

        public async Task<BaseJsonResult> ProfilDeletion(int id)
        {
            JObject parameters = new JObject
            {
                {"id", id}
            };
            return await Post<BaseJsonResult>(parameters, Urls.ProfilDeletionAction);
        }
        #endregion

        /**
         *   PATHOLOGY
         */
        #region Pathologies section

        public async Task<PathologiesListJsonResult> PathologiesList()
        {
            JObject parameters = new JObject();
            return await Post<PathologiesListJsonResult>(parameters, Urls.PathologiesListAction);
        }
        #endregion

        /**
         *  DEVICES ACTIONS
         */
        #region Devices actions

        public async Task<DevicesListJsonResult> DevicesList()
        {
            JObject parameters = new JObject();
            return await Post<DevicesListJsonResult>(parameters, Urls.DevicesListAction);
        }

        public async Task<DeviceJsonResult> DeviceCheck(string macAddress, string firmwareVersion = null)
        {
            JObject parameters = new JObject
            {
                {"mac_address", macAddress}
            };

            // IsNullOrWhiteSpace is used here, so a firmware version made only of spaces is also
            // left out; the account methods use IsNullOrEmpty instead.
            if (!string.IsNullOrWhiteSpace(firmwareVersion))
            {
                parameters["firmware_version"] = firmwareVersion;
            }
            return await Post<DeviceJsonResult>(parameters, Urls.DeviceCheckAction);
        }

        public async Task<DeviceJsonResult> DeviceSetParams(int idDevice, Dictionary<string, string> deviceParams)
        {
            JObject parameters = new JObject {{"id_device", idDevice}};
            // Each dictionary entry becomes its own form field with a bracketed name, so key
            // "mode" with value "2" is sent as params[mode]=2. An empty dictionary sends only
            // id_device.
            foreach (var deviceParam in deviceParams)
            {
                parameters["params[" + deviceParam.Key + "]"] = deviceParam.Value;
            }
            return await Post<DeviceJsonResult>(parameters, Urls.DeviceSetParamsAction);
        }

        public async Task<BaseJsonResult> DeviceDeletion(int id)
        {
            JObject parameters = new JObject()
            {
                {"id", id}
            };
            return await Post<BaseJsonResult>(parameters, Urls.DeviceDeletionAction);
        }
        #endregion

        /**
         *  FIRMWARES & DRIVERS ACTIONS
         */
        #region Firmware & drivers actions
        public async Task<FirmwareJsonResult> FirmwareCheck(int idDevice, string firmwareVersion)
        {
            JObject parameters = new JObject
            {
                {"id_device", idDevice},
                {"firmware_version", firmwareVersion}
            };
            return await Post<FirmwareJsonResult>(parameters, Urls.FirmwareCheckAction);
        }

        /// <summary>
        /// Goes through Download rather than Post. The request therefore carries the action field
        /// but no ajax field, and the answer is raw bytes, which are empty on failure when debug
        /// mode is off.
        /// </summary>
        public async Task<byte[]> BuildFileDownload(int id, string md5)
        {
            string action = Urls.BuildFileDownloadAction;
            JObject parameters = new JObject
            {
                {"id", id},
                {"md5", md5}
            };
            return await Download(action, parameters);
        }

        /// <summary>
        /// Compares the MD5 of the bytes, written as lowercase hexadecimal, with md5 using
        /// case-sensitive string equality. A digest starting with bytes 0x0A, 0xFF is written
        /// "0aff...", so an uppercase md5 never matches. An empty array from a failed download is
        /// hashed like any other input.
        /// </summary>
        public bool CheckFile(byte[] file, string md5)
        {
            byte[] hash = new MD5CryptoServiceProvider().ComputeHash(file);
            return string.Concat(hash.Select(x => x.ToString("x2")).ToArray()) == md5;
        }
        #endregion

        #region Spare actions

        public async Task<SparesListJsonResult> SparesList()
        {
            JObject parameters = new JObject();
            return await Post<SparesListJsonResult>(parameters, Urls.SparesListAction);
        }

        public async Task<SpareJsonResult> SpareCheck(string beacon)
        {
            JObject parameters = new JObject
            {
                {"beacon", beacon}
            };
            return await Post<SpareJsonResult>(parameters, Urls.SpareCheckAction);
        }

        public async Task<BaseJsonResult> SpareDeletion(int id)
        {
            JObject parameters = new JObject()
            {
                {"id", id}
            };
            return await Post<BaseJsonResult>(parameters, Urls.SpareDeletionAction);
        }
        #endregion

        #region Cares actions
        public async Task<CareCategoryListJsonResult> CareCategoryList(int idDevice, int? idSpare = null)
        {
            JObject parameters = new JObject
            {
                {"id_device", idDevice}
            };
            // id_spare is sent only when a value is given; CaresList below follows the same rule.
            if (idSpare != null)
            {
                parameters["id_spare"] = idSpare;
            }
            return await Post<CareCategoryListJsonResult>(parameters, Urls.CareCategoryListAction);
        }

        public async Task<CaresListJsonResult> CaresList(int idDevice, int? idSpare = null)
        {
            JObject parameters = new JObject
            {
                {"id_device", idDevice}
            };
            if (idSpare != null)
            {
                parameters["id_spare"] = idSpare;
            }
            return await Post<CaresListJsonResult>(parameters, Urls.CaresListAction);
        }

        /// <summary>
        /// Numbers the ids by their position in the list, starting at 0, so [12, 40] is sent as
        /// care_ids[0]=12 and care_ids[1]=40, keeping order and duplicates. An empty list sends
        /// only the action and ajax fields.
        /// </summary>
        public async Task<CaresListJsonResult> CaresListImgs(List<int> careIds)
        {
            JObject parameters = new JObject();
            int pos = 0;
            foreach (var careId in careIds)
            {
                parameters["care_ids[" + pos + "]"] = careId;
                pos += 1;
            }
            return await Post<CaresListJsonResult>(parameters, Urls.CaresListImgsAction);
        }
        #endregion

        #region Activities actions

        public async Task<ActivitiesListJsonResult> ActivitiesList(int idProfil, int idDevice, DateTime? fromDate = null, DateTime? toDate = null, string sortField = "date_start", string sortWay = "desc", int nbByPage = 0, int page = 0)
        {
            // Sorting and paging values are always sent, including their defaults of date_start,
            // desc and 0; only the date bounds are optional.
            JObject parameters = new JObject
            {
                {"id_profil", idProfil},
                {"id_device", idDevice},
                {"sort_field", sortField},
                {"sort_way", sortWay},
                {"nb_by_page", nbByPage},
                {"page", page}
            };
            if (fromDate != null)
            {
                // The date is sent as zero-padded year-month-day and 24-hour time with no time
                // zone, so the DateTime's Kind is not passed on.
                parameters["from_date"] = ((DateTime) fromDate).ToString("yyyy-MM-dd HH:mm:ss");
            }

            if (toDate != null)
            {
                parameters["to_date"] = ((DateTime) toDate).ToString("yyyy-MM-dd HH:mm:ss");
            }
            return await Post<ActivitiesListJsonResult>(parameters, Urls.ActivitiesListAction);
        }

        public async Task<ActivityJsonResult> ActivityLast(int idProfil, int idDevice)
        {
            JObject parameters = new JObject
            {
                {"id_profil", idProfil},
                {"id_device", idDevice}
            };
            return await Post<ActivityJsonResult>(parameters, Urls.ActivityLastAction);
        }

        public async Task<ActivityJsonResult> ActivityCreation(int idProfil, int idCare, int idDevice, int duration,
            int? idSpare = null, int? realDuration = null, DateTime? dateStart = null, int? rating = null)
        {
            JObject parameters = new JObject
            {
                {"id_profil", idProfil},
                {"id_care", idCare},
                {"id_device", idDevice},
                {"duration", duration}
            };
            if (idSpare != null)
            {
                parameters["id_spare"] = idSpare;
            }
            if (realDuration != null)
            {
                parameters["real_duration"] = realDuration;
            }
            if (dateStart != null)
            {
                parameters["date_start"] = ((DateTime) dateStart).ToString("yyyy-MM-dd HH:mm:ss");
            }
            if (rating != null)
            {
                // The nullable rating is unwrapped to a plain int before it is stored.
                parameters["rating"] = (int) rating;
            }
            return await Post<ActivityJsonResult>(parameters, Urls.ActivityCreationAction);
        }

        public async Task<ActivityJsonResult> ActivityState(int id, string state, string context, int? realDuration = null, DateTime? dateAdd = null)
        {
            // state and context are always sent, even when null; realDuration and dateAdd are sent
            // only when given.
            JObject parameters = new JObject
            {
                {"id", id},
                {"state", state},
                {"context", context}
            };
            if (realDuration != null)
            {
                parameters["real_duration"] = (int) realDuration;
            }
            if (dateAdd != null)
            {
                parameters["date_add"] = ((DateTime) dateAdd).ToString("yyyy-MM-dd HH:mm:ss");
            }
            return await Post<ActivityJsonResult>(parameters, Urls.ActivityStateAction);
        }

        public async Task<ActivityJsonResult> ActivityEvaluate(int id, int rating)
        {
            JObject parameters = new JObject
            {
                {"id", id},
                {"rating", rating}
            };
            return await Post<ActivityJsonResult>(parameters, Urls.ActivityEvaluateAction);
        }

        public async Task<BaseJsonResult> ActivitiesDeleteAll(int idProfil)
        {
            JObject parameters = new JObject()
            {
                {"id_profil", idProfil}
            };
            return await Post<BaseJsonResult>(parameters, Urls.ActivitiesDeleteAllAction);
        }
        #endregion

        #region About Me actions

        public async Task<CsRequestJsonResult> CsRequestCreation()
        {
            JObject parameters = new JObject();
            return await Post<CsRequestJsonResult>(parameters, Urls.CsRequestCreationAction);
        }

        public async Task<CsRequestJsonResult> CsRequestCheck(int id, string token)
        {
            JObject parameters = new JObject
            {
                {"id", id},
                {"token", token}
            };
            return await Post<CsRequestJsonResult>(parameters, Urls.CsRequestCheckAction);
        }

        #endregion

        public async Task<BaseJsonResult> PasswordReset(string email)
        {
            JObject parameters = new JObject
            {
                {"email", email}
            };
            return await Post<BaseJsonResult>(parameters, Urls.PasswordResetAction);
        }

        public async Task<BaseJsonResult> PasswordResetValidation(string email, string code)
        {
            JObject parameters = new JObject
            {
                {"email", email},
                {"code", code}
            };
            return await Post<BaseJsonResult>(parameters, Urls.PasswordResetValidationAction);
        }

        public async Task<BaseJsonResult> Logout()
        {
            // Sends only the action and ajax fields, and leaves in place any cookies the shared
            // client holds.
            JObject parameters = new JObject();
            return await Post<BaseJsonResult>(parameters, Urls.LogoutAction);
        }



        /**
         * TEMPLATE METHODS
         */
        #region Template methods

        public async Task<T> Get<T>(string url) where T : AbstractJsonResult, new()
        {
            // GetJsonAsync adds the JSON headers for this request and, outside debug mode, already
            // turns transport errors into an empty string.
            string json = await GetJsonAsync(url);
            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    return JsonConvert.DeserializeObject<T>(json);
                }
                catch (Exception)
                {
                    // Outside debug mode a parse failure falls through to the connection-error
                    // result below instead of reaching the caller.
                    if (_debugMode)
                    {
                        throw;
                    }
                }
            }
            // Reached on an empty reply or a failed parse: a new T is returned with
            // SetConnectionError applied, which is why T needs a parameterless constructor.
            T instance = new T();
            instance.SetConnectionError();
            return instance;
        }

        public async Task<T> Post<T>(JObject datas, string action) where T : AbstractJsonResult, new()
        {
            // Writes the action and ajax fields into the caller's own JObject, so an object reused
            // for a second call keeps them and is overwritten with the newer action.
            datas["action"] = action;
            datas["ajax"] = "1";
            // Every action is posted to the same controller URL; only the action field differs
            // from one method to the next.
            return await PostUrl<T>(datas, Urls.BeldarioController);
        }

        public async Task<T> PostUrl<T>(JObject datas, string url) where T : AbstractJsonResult, new()
        {
            // Flattens the JObject into form fields, with each value going through the
            // JToken-to-string conversion, so integers become their decimal text. This loop runs
            // outside the try below, so a failure here reaches the caller even outside debug mode.
            Dictionary<string, string> stringDatas = new Dictionary<string, string>();
            foreach (var item in datas)
            {
                stringDatas.Add(item.Key, (string) item.Value);
            }
            try
            {
                // PostJsonAsync adds the Accept and X-Requested-With headers and gives back an
                // empty string when the request failed outside debug mode.
                string json = await PostJsonAsync(url, stringDatas);
                if (!string.IsNullOrEmpty(json))
                {
                    try
                    {
                        return JsonConvert.DeserializeObject<T>(json);
                    }
                    catch (Exception)
                    {
                        if (_debugMode)
                        {
                            // In debug mode the unparsable body is printed to the console before
                            // the exception is rethrown.
                            Console.WriteLine(json);
                            throw;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // This outer catch also receives the rethrow from the inner one, so in debug mode
                // the exception propagates, while otherwise control falls through to the error
                // result.
                if (_debugMode)
                {
                    throw;
                }
            }
            // Reached on an empty body, a parse failure or a caught exception outside debug mode.
            // Callers can tell these apart from a real answer only through the state that
            // SetConnectionError sets.
            T instance = new T();
            instance.SetConnectionError();
            return instance;
        }

        public async Task<byte[]> Download(string action, JObject datas)
        {
            // The action is entered first. Because Dictionary.Add rejects duplicate keys, datas
            // must not carry an action key of its own. No ajax field is added on this path.
            Dictionary<string, string> stringDatas = new Dictionary<string, string> {{"action", action}};
            foreach (var item in datas)
            {
                stringDatas.Add(item.Key, (string) item.Value);
            }
            try
            {
                // Outside debug mode, failures of the request inside DownloadFileAsync already
                // yield an empty array; this catch also turns errors raised while building the
                // form into one.
                return await DownloadFileAsync(Urls.BeldarioController, stringDatas);
            }
            catch (Exception)
            {
                if (_debugMode)
                {
                    throw;
                }
                return new byte[] { };
            }
        }
        #endregion
        /**
         * STATIC METHODS
         */
        #region Static methods

        public static void SetDebug()
        {
            // Creates the shared instance if none exists, then turns on debug mode for that
            // instance only. A later GetInstance(true) builds a new instance with debug mode off
            // again.
            GetInstance()._debugMode = true;
        }

        public static BeldarioServerCom GetInstance(bool forceRenew = false)
        {
            // forceRenew rebuilds the client from the current UrlBase and Timeout, with an empty
            // cookie container and debug mode off.
            if (_instance == null || forceRenew)
            {
                // GetRealUrl makes a blocking HTTP GET to UrlBase, so the first call and every
                // renewal wait for the network. UrlBase must be a valid absolute address by then.
                _instance = new BeldarioServerCom(GetRealUrl(UrlBase), TimeSpan.FromMilliseconds(Timeout));
            }

            return _instance;
        }

        private static string GetRealUrl(string url)
        {
            return CheckRedirect(url);
        }

        /// <summary>
        /// Runs onFinish with the task's result once the task completes, so callers can hand over a
        /// continuation instead of awaiting. Because it is async void, it returns before the task
        /// is done, and an exception from the task or from onFinish cannot be caught by the caller.
        /// </summary>
        public static async void Callback<T>(Task<T> task, Action<T> onFinish)
        {
            onFinish(await task);
        }
        #endregion
    }
}
