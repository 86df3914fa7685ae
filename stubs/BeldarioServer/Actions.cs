// Stand-in for the maker's server behind ObviFen.BeldarioServerCom.UrlBase (the app's backend): one method per action
// that BeldarioServerCom sends, with the fields it sends and the JSON fields the app reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace BeldarioServer
{
    internal class Actions
    {
        /// <summary>The app compares the message with this text to recognise a duplicate email.</summary>
        public const string DuplicateEmail = "Un compte existe déjà avec cet email.";
        private static readonly string[] FreePlans = { "unlimited", "pay_per_use" };
        private static readonly string[] States = { "PLAY", "PAUSE", "RESUME", "PROGRESS", "STOP", "ERROR" };
        private static readonly string[] PublicActions =
        {
            "AppInstallCheck", "AppLogCreation", "LanguageSet", "LanguageGet", "AccountCreation", "Login",
            "PasswordReset", "PasswordResetValidation", "Logout", "PathologiesList"
        };

        private readonly Store store;
        private readonly Dictionary<string, Func<IFormCollection, Session, JsonObject>> handlers;

        public Actions(Store store)
        {
            this.store = store;
            handlers = new Dictionary<string, Func<IFormCollection, Session, JsonObject>>
            {
                ["AppInstallCheck"] = AppInstallCheck, ["AppLogCreation"] = AppLogCreation,
                ["LanguageSet"] = LanguageSet, ["LanguageGet"] = LanguageGet,
                ["AccountCreation"] = AccountCreation, ["Login"] = Login, ["AccountEdition"] = AccountEdition,
                ["PasswordReset"] = PasswordReset, ["PasswordResetValidation"] = PasswordResetValidation, ["Logout"] = Logout,
                ["ProfilsList"] = ProfilsList, ["ProfilEdition"] = ProfilEdition, ["ProfilDeletion"] = ProfilDeletion,
                ["PathologiesList"] = PathologiesList,
                ["DevicesList"] = DevicesList, ["DeviceCheck"] = DeviceCheck, ["DeviceSetParams"] = DeviceSetParams,
                ["DeviceDeletion"] = DeviceDeletion, ["FirmwareCheck"] = FirmwareCheck,
                ["SparesList"] = SparesList, ["SpareCheck"] = SpareCheck, ["SpareDeletion"] = SpareDeletion,
                ["CareCategoryList"] = CareCategoryList, ["CaresList"] = CaresList, ["CaresListImgs"] = CaresListImgs,
                ["ActivitiesList"] = ActivitiesList, ["ActivityLast"] = ActivityLast, ["ActivityCreation"] = ActivityCreation,
                ["ActivityState"] = ActivityState, ["ActivityEvaluate"] = ActivityEvaluate,
                ["ActivitiesDeleteAll"] = ActivitiesDeleteAll,
                ["CsRequestCreation"] = CsRequestCreation, ["CsRequestCheck"] = CsRequestCheck
            };
        }

        public JsonObject Run(string action, IFormCollection form, Session session)
        {
            JsonObject reply;
            if (action == null || !handlers.ContainsKey(action))
            {
                reply = Refuse("Unknown action: " + action);
            }
            else if (session.CustomerId == null && !PublicActions.Contains(action))
            {
                reply = Refuse("Please log in first.");
            }
            else
            {
                reply = handlers[action](form, session);
            }
            reply["isLogged"] = session.CustomerId != null;
            return reply;
        }

        #region Languages and install

        private JsonObject AppInstallCheck(IFormCollection form, Session session)
        {
            JsonObject reply = LanguageSet(form, session);
            reply["must_upgrade"] = OlderThan(Field(form, "app_version"), store.MinAppVersion);
            reply["debug"] = 0;
            reply["changelog"] = "";
            return reply;
        }

        /// <summary>The app sends "name_vX.Y"; a version that does not read as one is not told to upgrade.</summary>
        private static bool OlderThan(string appVersion, string minimum)
        {
            int index = appVersion?.LastIndexOf("_v", StringComparison.Ordinal) ?? -1;
            return index >= 0 && Version.TryParse(appVersion.Substring(index + 2), out Version version)
                && Version.TryParse(minimum, out Version lowest) && version < lowest;
        }

        private JsonObject AppLogCreation(IFormCollection form, Session session)
        {
            store.Logs.Add("[" + Field(form, "level") + "] " + Field(form, "source") + ": " + Field(form, "message") + " (" + Field(form, "context") + ")");
            return Ok();
        }

        private JsonObject LanguageSet(IFormCollection form, Session session)
        {
            // A language the server lacks gets the first one of the seed, as the default.
            Language language = store.Languages.FirstOrDefault(item => item.Isolang == Field(form, "isolang")) ?? store.Languages[0];
            session.Isolang = language.Isolang;
            return LanguageGet(form, session);
        }

        private JsonObject LanguageGet(IFormCollection form, Session session)
        {
            Language language = store.Languages.FirstOrDefault(item => item.Isolang == session.Isolang) ?? store.Languages[0];
            JsonObject reply = Node(language);
            reply["ok"] = true;
            reply["msg"] = "";
            return reply;
        }

        #endregion

        #region Account

        private JsonObject AccountCreation(IFormCollection form, Session session)
        {
            string email = Field(form, "email")?.Trim();
            string password = Field(form, "password");
            string refusal = CheckAccount(email, Field(form, "firstname"), Field(form, "lastname"), null)
                ?? CheckPassword(password, Field(form, "password_confirmation"));
            if (refusal != null)
            {
                return Refuse(refusal);
            }
            Customer customer = new Customer
            {
                Id = store.NewId(), Email = email, Password = password, Firstname = Field(form, "firstname"),
                Lastname = Field(form, "lastname"), Newsletter = Field(form, "newsletter") == "1"
            };
            store.Customers.Add(customer);
            store.Profils.Add(new Profil
            {
                Id = store.NewId(), CustomerId = customer.Id, Firstname = customer.Firstname, Lastname = customer.Lastname, DateUpd = Now()
            });
            session.CustomerId = customer.Id;
            return Ok("customer", Node(customer, "password"));
        }

        private JsonObject Login(IFormCollection form, Session session)
        {
            Customer customer = store.Customers.FirstOrDefault(item => SameEmail(item.Email, Field(form, "email")));
            if (customer == null || customer.Password != Field(form, "password"))
            {
                return Refuse("Wrong email or password.");
            }
            session.CustomerId = customer.Id;
            return Ok("customer", Node(customer, "password"));
        }

        private JsonObject AccountEdition(IFormCollection form, Session session)
        {
            Customer customer = CustomerOf(session);
            if (customer.Password != Field(form, "actual_password"))
            {
                return Refuse("The current password is wrong.");
            }
            string email = Field(form, "email")?.Trim();
            string password = Field(form, "password");
            string refusal = CheckAccount(email, Field(form, "firstname"), Field(form, "lastname"), customer)
                ?? (password == null ? null : CheckPassword(password, Field(form, "password_confirmation")));
            if (refusal != null)
            {
                return Refuse(refusal);
            }
            customer.Email = email;
            customer.Firstname = Field(form, "firstname");
            customer.Lastname = Field(form, "lastname");
            customer.Newsletter = Field(form, "newsletter") == "1";
            customer.Password = password ?? customer.Password;
            return Ok("customer", Node(customer, "password"));
        }

        private JsonObject PasswordReset(IFormCollection form, Session session)
        {
            Customer customer = store.Customers.FirstOrDefault(item => SameEmail(item.Email, Field(form, "email")));
            if (customer == null)
            {
                return Refuse("No account with this email.");
            }
            string code = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
            store.ResetCodes[customer.Email.ToLowerInvariant()] = code;
            store.Send(customer.Email, "Your password reset code: " + code);
            return Ok();
        }

        private JsonObject PasswordResetValidation(IFormCollection form, Session session)
        {
            Customer customer = store.Customers.FirstOrDefault(item => SameEmail(item.Email, Field(form, "email")));
            string key = customer?.Email.ToLowerInvariant();
            if (customer == null || !store.ResetCodes.TryGetValue(key, out string code) || code != Field(form, "code"))
            {
                return Refuse("Invalid code.");
            }
            store.ResetCodes.Remove(key);
            customer.Password = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4));
            store.Send(customer.Email, "Your new password: " + customer.Password);
            return Ok();
        }

        private JsonObject Logout(IFormCollection form, Session session)
        {
            session.CustomerId = null;
            return Ok();
        }

        private string CheckAccount(string email, string firstname, string lastname, Customer self)
        {
            if (string.IsNullOrEmpty(email) || !email.Contains('@'))
            {
                return "A valid email is required.";
            }
            if (string.IsNullOrWhiteSpace(firstname) || string.IsNullOrWhiteSpace(lastname))
            {
                return "The first name and the last name are required.";
            }
            if (store.Customers.Any(item => item != self && SameEmail(item.Email, email)))
            {
                return DuplicateEmail;
            }
            return null;
        }

        private static string CheckPassword(string password, string confirmation)
        {
            if (string.IsNullOrEmpty(password))
            {
                return "A password is required.";
            }
            return password == confirmation ? null : "The passwords do not match.";
        }

        #endregion

        #region Profiles

        private JsonObject ProfilsList(IFormCollection form, Session session)
        {
            return Ok("profils", JsonList(store.Profils.Where(profil => profil.CustomerId == session.CustomerId).Select(ProfilNode)));
        }

        private JsonObject ProfilEdition(IFormCollection form, Session session)
        {
            Profil profil = new Profil { Id = store.NewId(), CustomerId = session.CustomerId.Value };
            if (Int(form, "id") != null)
            {
                profil = ProfilOf(form, "id", session);
                if (profil == null)
                {
                    return Refuse("Unknown profile.");
                }
            }
            if (string.IsNullOrWhiteSpace(Field(form, "firstname")) || string.IsNullOrWhiteSpace(Field(form, "lastname")))
            {
                return Refuse("The first name and the last name are required.");
            }
            int? pathology = Int(form, "id_pathology");
            if (pathology != null && !store.Pathologies.Any(item => item.Id == pathology))
            {
                return Refuse("Unknown pathology.");
            }
            profil.Firstname = Field(form, "firstname");
            profil.Lastname = Field(form, "lastname");
            profil.Birthday = Date(form, "birthday") ?? profil.Birthday;
            profil.Sex = Int(form, "sex") ?? profil.Sex;
            profil.Size = Int(form, "size") ?? profil.Size;
            profil.Weight = Int(form, "weight") ?? profil.Weight;
            profil.PathologyId = pathology ?? profil.PathologyId;
            profil.DateUpd = Now();
            if (!store.Profils.Contains(profil))
            {
                store.Profils.Add(profil);
            }
            return Ok("profil", ProfilNode(profil));
        }

        private JsonObject ProfilDeletion(IFormCollection form, Session session)
        {
            Profil profil = ProfilOf(form, "id", session);
            if (profil == null)
            {
                return Refuse("Unknown profile.");
            }
            // A customer's first profile is the account's main one: it stays as long as the account.
            if (profil == store.Profils.First(item => item.CustomerId == session.CustomerId))
            {
                return Refuse("The main profile cannot be deleted.");
            }
            store.Profils.Remove(profil);
            store.Activities.RemoveAll(activity => activity.ProfilId == profil.Id);
            return Ok();
        }

        private JsonObject PathologiesList(IFormCollection form, Session session)
        {
            return Ok("pathologies", JsonList(store.Pathologies.Select(pathology => Node(pathology))));
        }

        #endregion

        #region Devices, firmware and spares

        private JsonObject DevicesList(IFormCollection form, Session session)
        {
            return Ok("devices", JsonList(store.Devices.Where(device => device.CustomerIds.Contains(session.CustomerId.Value)).Select(DeviceNode)));
        }

        /// <summary>Finds the device by its MAC and links it to the customer; the app's first call for a console.</summary>
        private JsonObject DeviceCheck(IFormCollection form, Session session)
        {
            Device device = store.Devices.FirstOrDefault(item => string.Equals(item.MacAddress, Field(form, "mac_address"), StringComparison.OrdinalIgnoreCase));
            if (device == null)
            {
                return Refuse("Unknown device: please contact the After-Sales Service.");
            }
            if (!device.CustomerIds.Contains(session.CustomerId.Value))
            {
                device.CustomerIds.Add(session.CustomerId.Value);
            }
            JsonObject reply = Ok("device", DeviceNode(device));
            reply["firmware"] = FirmwareNode(NewerFirmware(Field(form, "firmware_version")));
            return reply;
        }

        private JsonObject DeviceSetParams(IFormCollection form, Session session)
        {
            Device device = DeviceOf(form, "id_device", session);
            if (device == null)
            {
                return Refuse("Unknown device.");
            }
            foreach (string key in form.Keys.Where(key => key.StartsWith("params[") && key.EndsWith("]")))
            {
                device.Params[key.Substring(7, key.Length - 8)] = form[key];
            }
            return Ok("device", DeviceNode(device));
        }

        private JsonObject DeviceDeletion(IFormCollection form, Session session)
        {
            Device device = DeviceOf(form, "id", session);
            if (device == null)
            {
                return Refuse("Unknown device.");
            }
            device.CustomerIds.Remove(session.CustomerId.Value);
            return Ok();
        }

        private JsonObject FirmwareCheck(IFormCollection form, Session session)
        {
            Device device = DeviceOf(form, "id_device", session);
            if (device == null)
            {
                return Refuse("Unknown device.");
            }
            return Ok("firmware", FirmwareNode(NewerFirmware(Field(form, "firmware_version"))));
        }

        /// <summary>The build file asked for, if the session is logged in and the md5 is the one FirmwareCheck gave.</summary>
        public BuildFile BuildFileDownload(IFormCollection form, Session session)
        {
            BuildFile file = store.Firmwares.SelectMany(firmware => firmware.BuildFiles).FirstOrDefault(item => item.Id == Int(form, "id"));
            if (session.CustomerId == null || file == null || (Field(form, "md5") != null && Field(form, "md5") != file.Md5))
            {
                return null;
            }
            return file;
        }

        /// <summary>The latest firmware, unless the given version (e.g. "1.2"; "defaut" when unknown) is as new.</summary>
        private Firmware NewerFirmware(string current)
        {
            Firmware latest = store.Firmwares.OrderByDescending(firmware => Version.Parse(firmware.Version)).FirstOrDefault();
            if (latest == null || (Version.TryParse(current, out Version version) && version >= Version.Parse(latest.Version)))
            {
                return null;
            }
            return latest;
        }

        private JsonObject SparesList(IFormCollection form, Session session)
        {
            return Ok("spares", JsonList(store.Spares.Where(spare => spare.CustomerIds.Contains(session.CustomerId.Value)).Select(spare => Node(spare, "customer_ids"))));
        }

        private JsonObject SpareCheck(IFormCollection form, Session session)
        {
            Spare spare = store.Spares.FirstOrDefault(item => string.Equals(item.Beacon, Field(form, "beacon"), StringComparison.OrdinalIgnoreCase));
            if (spare == null)
            {
                return Refuse("Unknown spare.");
            }
            if (!spare.CustomerIds.Contains(session.CustomerId.Value))
            {
                spare.CustomerIds.Add(session.CustomerId.Value);
            }
            return Ok("spare", Node(spare, "customer_ids"));
        }

        private JsonObject SpareDeletion(IFormCollection form, Session session)
        {
            Spare spare = store.Spares.FirstOrDefault(item => item.Id == Int(form, "id") && item.CustomerIds.Contains(session.CustomerId.Value));
            if (spare == null)
            {
                return Refuse("Unknown spare.");
            }
            spare.CustomerIds.Remove(session.CustomerId.Value);
            return Ok();
        }

        #endregion

        #region Cares

        private JsonObject CareCategoryList(IFormCollection form, Session session)
        {
            if (DeviceOf(form, "id_device", session) == null)
            {
                return Refuse("Unknown device.");
            }
            return Ok("care_categories", JsonList(store.CareCategories.Select(category =>
            {
                JsonObject node = Node(category, "cares");
                node["cares"] = JsonList(category.Cares.Select(care => CareNode(category, care)));
                return node;
            })));
        }

        private JsonObject CaresList(IFormCollection form, Session session)
        {
            if (DeviceOf(form, "id_device", session) == null)
            {
                return Refuse("Unknown device.");
            }
            return Ok("cares", JsonList(store.AllCares().Select(item => CareNode(item.Category, item.Care))));
        }

        private JsonObject CaresListImgs(IFormCollection form, Session session)
        {
            List<string> ids = form.Keys.Where(key => key.StartsWith("care_ids[")).Select(key => (string)form[key]).ToList();
            return Ok("cares", JsonList(store.AllCares().Where(item => ids.Contains(item.Care.Id.ToString())).Select(item =>
                new JsonObject { ["id"] = item.Care.Id, ["img1"] = item.Care.Img1, ["img2"] = item.Care.Img2 })));
        }

        #endregion

        #region Activities

        private JsonObject ActivitiesList(IFormCollection form, Session session)
        {
            Profil profil = ProfilOf(form, "id_profil", session);
            if (profil == null)
            {
                return Refuse("Unknown profile.");
            }
            int? device = Int(form, "id_device");
            DateTime? from = Date(form, "from_date");
            DateTime? to = Date(form, "to_date");
            Func<Activity, object> key;
            switch (Field(form, "sort_field") ?? "date_start")
            {
                case "id": key = activity => activity.Id; break;
                case "care_name": key = activity => CareOf(activity.CareId).Name; break;
                case "date_start": key = activity => activity.DateStart; break;
                case "duration": key = activity => activity.Duration; break;
                case "real_duration": key = activity => activity.RealDuration; break;
                case "rating": key = activity => activity.Rating; break;
                default: return Refuse("Unknown sort field.");
            }
            List<Activity> found = store.Activities.Where(activity => activity.ProfilId == profil.Id && (device == null || activity.DeviceId == device)
                && (from == null || activity.DateStart >= from) && (to == null || activity.DateStart <= to)).ToList();
            IEnumerable<Activity> sorted = Field(form, "sort_way") == "desc" ? found.OrderByDescending(key) : found.OrderBy(key);
            int byPage = Int(form, "nb_by_page") ?? 0;
            if (byPage > 0)
            {
                sorted = sorted.Skip((Int(form, "page") ?? 0) * byPage).Take(byPage);
            }
            JsonObject reply = Ok("activities", JsonList(sorted.Select(ActivityNode)));
            reply["total"] = found.Count;
            return reply;
        }

        private JsonObject ActivityLast(IFormCollection form, Session session)
        {
            Profil profil = ProfilOf(form, "id_profil", session);
            if (profil == null)
            {
                return Refuse("Unknown profile.");
            }
            Activity last = store.Activities.Where(activity => activity.ProfilId == profil.Id && activity.DeviceId == Int(form, "id_device"))
                .OrderBy(activity => activity.DateStart).ThenBy(activity => activity.Id).LastOrDefault();
            return Ok("activity", last == null ? null : ActivityNode(last));
        }

        /// <summary>Records a care run; on a credit plan it costs the credits of its duration, and fails without them.</summary>
        private JsonObject ActivityCreation(IFormCollection form, Session session)
        {
            Profil profil = ProfilOf(form, "id_profil", session);
            Care care = CareOf(Int(form, "id_care"));
            Device device = DeviceOf(form, "id_device", session);
            if (profil == null || care == null || device == null)
            {
                return Refuse(profil == null ? "Unknown profile." : care == null ? "Unknown care." : "Unknown device.");
            }
            CareTime time = care.Times.FirstOrDefault(item => item.Time == Int(form, "duration"));
            if (time == null)
            {
                return Refuse("This duration is not offered for this care.");
            }
            int? rating = Int(form, "rating");
            if (rating != null && (rating < 1 || rating > 5))
            {
                return Refuse("The rating must be between 1 and 5.");
            }
            if (!FreePlans.Contains(device.Contract?.BusinessPlan))
            {
                if (device.StayCredits < time.NbCredit)
                {
                    return Refuse("Not enough credits on this device.");
                }
                device.StayCredits -= time.NbCredit;
            }
            Activity activity = new Activity
            {
                Id = store.NewId(), ProfilId = profil.Id, DeviceId = device.Id, CareId = care.Id, SpareId = Int(form, "id_spare"),
                DateStart = Date(form, "date_start") ?? Now(), Duration = time.Time, RealDuration = Int(form, "real_duration") ?? 0, Rating = rating
            };
            device.RealTimeUsageInSeconds += activity.RealDuration;
            store.Activities.Add(activity);
            return Ok("activity", ActivityNode(activity));
        }

        private JsonObject ActivityState(IFormCollection form, Session session)
        {
            Activity activity = ActivityOf(form, session);
            if (activity == null)
            {
                return Refuse("Unknown activity.");
            }
            string state = Field(form, "state");
            if (!States.Contains(state))
            {
                return Refuse("Unknown state: " + state);
            }
            int? realDuration = Int(form, "real_duration");
            if (realDuration > activity.RealDuration)
            {
                store.Devices.First(device => device.Id == activity.DeviceId).RealTimeUsageInSeconds += realDuration.Value - activity.RealDuration;
                activity.RealDuration = realDuration.Value;
            }
            activity.States.Add(new StateEntry { State = state, Context = Field(form, "context"), RealDuration = realDuration, DateAdd = Date(form, "date_add") ?? Now() });
            return Ok("activity", ActivityNode(activity));
        }

        private JsonObject ActivityEvaluate(IFormCollection form, Session session)
        {
            Activity activity = ActivityOf(form, session);
            int? rating = Int(form, "rating");
            if (activity == null)
            {
                return Refuse("Unknown activity.");
            }
            if (rating == null || rating < 1 || rating > 5)
            {
                return Refuse("The rating must be between 1 and 5.");
            }
            activity.Rating = rating;
            return Ok("activity", ActivityNode(activity));
        }

        private JsonObject ActivitiesDeleteAll(IFormCollection form, Session session)
        {
            Profil profil = ProfilOf(form, "id_profil", session);
            if (profil == null)
            {
                return Refuse("Unknown profile.");
            }
            store.Activities.RemoveAll(activity => activity.ProfilId == profil.Id);
            return Ok();
        }

        #endregion

        #region Customer-service requests

        private JsonObject CsRequestCreation(IFormCollection form, Session session)
        {
            CsRequest request = new CsRequest
            {
                Id = store.NewId(), CustomerId = session.CustomerId.Value, Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4)), State = "REQUESTED"
            };
            store.CsRequests.Add(request);
            return Ok("cs_request", Node(request, "customer_id"));
        }

        private JsonObject CsRequestCheck(IFormCollection form, Session session)
        {
            CsRequest request = store.CsRequests.FirstOrDefault(item => item.Id == Int(form, "id") && item.CustomerId == session.CustomerId && item.Token == Field(form, "token"));
            if (request == null)
            {
                return Refuse("Unknown request.");
            }
            return Ok("cs_request", Node(request, "customer_id"));
        }

        #endregion

        #region Lookups and JSON

        private Customer CustomerOf(Session session)
        {
            return store.Customers.First(customer => customer.Id == session.CustomerId);
        }

        private Profil ProfilOf(IFormCollection form, string field, Session session)
        {
            return store.Profils.FirstOrDefault(profil => profil.Id == Int(form, field) && profil.CustomerId == session.CustomerId);
        }

        private Device DeviceOf(IFormCollection form, string field, Session session)
        {
            return store.Devices.FirstOrDefault(device => device.Id == Int(form, field) && device.CustomerIds.Contains(session.CustomerId.Value));
        }

        private Care CareOf(int? id)
        {
            return store.AllCares().Select(item => item.Care).FirstOrDefault(care => care.Id == id);
        }

        private Activity ActivityOf(IFormCollection form, Session session)
        {
            Activity activity = store.Activities.FirstOrDefault(item => item.Id == Int(form, "id"));
            return activity != null && store.Profils.Any(profil => profil.Id == activity.ProfilId && profil.CustomerId == session.CustomerId) ? activity : null;
        }

        private JsonObject ProfilNode(Profil profil)
        {
            JsonObject node = Node(profil, "customer_id", "pathology_id");
            Pathology pathology = store.Pathologies.FirstOrDefault(item => item.Id == profil.PathologyId);
            node["pathology"] = pathology == null ? null : Node(pathology);
            return node;
        }

        private JsonObject DeviceNode(Device device)
        {
            return Node(device, "customer_ids");
        }

        private static JsonObject FirmwareNode(Firmware firmware)
        {
            return firmware == null ? null : Node(firmware);
        }

        private static JsonObject CareNode(CareCategory category, Care care)
        {
            JsonObject node = Node(care);
            node["care_category"] = new JsonObject { ["id"] = category.Id, ["name"] = category.Name };
            return node;
        }

        private JsonObject ActivityNode(Activity activity)
        {
            return new JsonObject
            {
                ["id"] = activity.Id,
                ["care"] = new JsonObject { ["id"] = activity.CareId, ["name"] = CareOf(activity.CareId)?.Name },
                ["id_device"] = activity.DeviceId,
                ["date_start"] = activity.DateStart,
                ["duration"] = activity.Duration,
                ["real_duration"] = activity.RealDuration,
                ["rating"] = activity.Rating
            };
        }

        private static JsonObject Node(object value, params string[] hidden)
        {
            JsonObject node = JsonSerializer.SerializeToNode(value, Store.Json).AsObject();
            foreach (string name in hidden)
            {
                node.Remove(name);
            }
            return node;
        }

        private static JsonArray JsonList(IEnumerable<JsonObject> nodes)
        {
            return new JsonArray(nodes.Cast<JsonNode>().ToArray());
        }

        private static JsonObject Ok(string name = null, JsonNode value = null)
        {
            JsonObject reply = new JsonObject { ["ok"] = true, ["msg"] = "" };
            if (name != null)
            {
                reply[name] = value;
            }
            return reply;
        }

        private static JsonObject Refuse(string message)
        {
            return new JsonObject { ["ok"] = false, ["msg"] = message };
        }

        private static string Field(IFormCollection form, string name)
        {
            return form.TryGetValue(name, out var value) ? (string)value : null;
        }

        private static int? Int(IFormCollection form, string name)
        {
            return int.TryParse(Field(form, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : null;
        }

        /// <summary>Dates come as "yyyy-MM-dd HH:mm:ss", or as Newtonsoft's invariant text of a DateTime (birthday).</summary>
        private static DateTime? Date(IFormCollection form, string name)
        {
            return DateTime.TryParse(Field(form, name), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value) ? value : null;
        }

        private static DateTime Now()
        {
            DateTime now = DateTime.Now;
            return new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond);
        }

        private static bool SameEmail(string email, string other)
        {
            return string.Equals(email, other?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
