// Stand-in for the maker's server behind ObviFen.BeldarioServerCom.UrlBase (the app's backend): the data it keeps, in
// memory, seeded at start from seed.json beside the program. Field names follow the JSON the app reads (snake case).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeldarioServer
{
    internal class Customer
    {
        public int Id { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public bool Newsletter { get; set; }
        public int NbCredit { get; set; }
    }

    internal class Profil
    {
        public int Id { get; set; }
        public int CustomerId { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public DateTime? Birthday { get; set; }
        public int? Sex { get; set; }
        public int? Size { get; set; }
        public int? Weight { get; set; }
        public int? PathologyId { get; set; }
        public DateTime? DateUpd { get; set; }
    }

    internal class Pathology
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    internal class SpareModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string SpareType { get; set; }
    }

    internal class DeviceModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string SpareType { get; set; }
        public long StayCredits { get; set; }
        public SpareModel SpareModel { get; set; }
    }

    internal class Contract
    {
        public int Id { get; set; }
        public string Reference { get; set; }
        public string BusinessPlan { get; set; }
        public int IncludedToken { get; set; }
        public bool AllowOffline { get; set; }
    }

    internal class Device
    {
        public int Id { get; set; }
        public List<int> CustomerIds { get; set; } = new List<int>();
        public string MacAddress { get; set; }
        public string SerialNumber { get; set; }
        public DeviceModel Model { get; set; }
        public Contract Contract { get; set; }
        public Dictionary<string, string> Params { get; set; } = new Dictionary<string, string>();
        public long StayCredits { get; set; }
        public long RealTimeUsageInSeconds { get; set; }
    }

    internal class SpareZone
    {
        public int Id { get; set; }
        public int Refzone { get; set; }
        public int FirstPocket { get; set; }
        public int LastPocket { get; set; }
        public int ControlledPocket { get; set; }
    }

    internal class CarePoint
    {
        public int Id { get; set; }
        public int Position { get; set; }
        public int Duration { get; set; }
        public int Pressure { get; set; }
        public int SystolePeriodicity { get; set; }
        public SpareZone SpareZone { get; set; }
    }

    internal class CareTime
    {
        public int Id { get; set; }
        public int Time { get; set; }
        public int NbCredit { get; set; }
    }

    internal class Care
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int RefPressure { get; set; }
        public long StayCredits { get; set; }
        public string Img1 { get; set; }
        public string Img2 { get; set; }
        public List<CareTime> Times { get; set; } = new List<CareTime>();
        public List<CarePoint> CarePoints { get; set; } = new List<CarePoint>();
    }

    internal class CareCategory
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Img { get; set; }
        public List<Care> Cares { get; set; } = new List<Care>();
    }

    internal class BuildFile
    {
        public int Id { get; set; }
        public string Filename { get; set; }
        public string Mime { get; set; }
        public int Size { get; set; }
        public string Md5 { get; set; }
        [JsonIgnore]
        public byte[] Bytes { get; set; }
    }

    internal class Firmware
    {
        public int Id { get; set; }
        public string Version { get; set; }
        public List<BuildFile> BuildFiles { get; set; } = new List<BuildFile>();
    }

    internal class Spare
    {
        public int Id { get; set; }
        public List<int> CustomerIds { get; set; } = new List<int>();
        public string Beacon { get; set; }
        public string SerialNumber { get; set; }
        public SpareModel Model { get; set; }
    }

    internal class Language
    {
        public string Isolang { get; set; }
        public Dictionary<string, string> Translations { get; set; }
        public Dictionary<string, string> Urls { get; set; }
    }

    internal class StateEntry
    {
        public string State { get; set; }
        public string Context { get; set; }
        public int? RealDuration { get; set; }
        public DateTime DateAdd { get; set; }
    }

    internal class Activity
    {
        public int Id { get; set; }
        public int ProfilId { get; set; }
        public int DeviceId { get; set; }
        public int CareId { get; set; }
        public int? SpareId { get; set; }
        public DateTime DateStart { get; set; }
        public int Duration { get; set; }
        public int RealDuration { get; set; }
        public int? Rating { get; set; }
        public List<StateEntry> States { get; set; } = new List<StateEntry>();
    }

    internal class CsRequest
    {
        public int Id { get; set; }
        public int CustomerId { get; set; }
        public string Token { get; set; }
        public string State { get; set; }
    }

    /// <summary>A login session, found again by its cookie.</summary>
    internal class Session
    {
        public int? CustomerId;
        public string Isolang;
    }

    /// <summary>A mail the real server would send; the stand-in keeps it and prints it.</summary>
    public record Mail(string To, string Text);

    internal class Store
    {
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            ReadCommentHandling = JsonCommentHandling.Skip
        };

        // Seeded from seed.json.
        public string MinAppVersion { get; set; }
        public List<Customer> Customers { get; set; } = new List<Customer>();
        public List<Profil> Profils { get; set; } = new List<Profil>();
        public List<Pathology> Pathologies { get; set; } = new List<Pathology>();
        public List<Device> Devices { get; set; } = new List<Device>();
        public List<CareCategory> CareCategories { get; set; } = new List<CareCategory>();
        public List<Firmware> Firmwares { get; set; } = new List<Firmware>();
        public List<Spare> Spares { get; set; } = new List<Spare>();
        public List<Language> Languages { get; set; } = new List<Language>();

        // Made while the server runs.
        public readonly List<Activity> Activities = new List<Activity>();
        public readonly List<CsRequest> CsRequests = new List<CsRequest>();
        public readonly List<string> Logs = new List<string>();
        public readonly List<Mail> Mails = new List<Mail>();
        public readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        public readonly Dictionary<string, string> ResetCodes = new Dictionary<string, string>();
        private int nextId = 1000;

        public static Store Load(string path)
        {
            Store store = JsonSerializer.Deserialize<Store>(File.ReadAllText(path), Json);
            foreach (BuildFile file in store.Firmwares.SelectMany(firmware => firmware.BuildFiles))
            {
                file.Bytes = MakeFile(file);
                file.Md5 = Convert.ToHexStringLower(MD5.HashData(file.Bytes));
            }
            return store;
        }

        public int NewId()
        {
            return nextId++;
        }

        public IEnumerable<(CareCategory Category, Care Care)> AllCares()
        {
            return CareCategories.SelectMany(category => category.Cares.Select(care => (category, care)));
        }

        public void Send(string to, string text)
        {
            Mails.Add(new Mail(to, text));
            Console.WriteLine("[mail to " + to + "] " + text);
        }

        /// <summary>The bytes of a build file, made the same way at each start: a firmware image, or a zip holding one.</summary>
        private static byte[] MakeFile(BuildFile file)
        {
            byte[] image = new byte[file.Size];
            for (int block = 0; block * 32 < image.Length; block++)
            {
                byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(file.Filename + "#" + block));
                Array.Copy(hash, 0, image, block * 32, Math.Min(32, image.Length - block * 32));
            }
            if (!file.Filename.EndsWith(".zip"))
            {
                // A firmware image starts with its version stamp, the file's name ("BeldarioFW_2.0_1"), as the console reads it.
                byte[] stamp = Encoding.ASCII.GetBytes(Path.GetFileNameWithoutExtension(file.Filename) + "\0");
                Array.Copy(stamp, image, Math.Min(stamp.Length, image.Length));
                return image;
            }
            using (MemoryStream memory = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    ZipArchiveEntry entry = zip.CreateEntry(Path.ChangeExtension(file.Filename, ".bin"), CompressionLevel.NoCompression);
                    entry.LastWriteTime = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    using (Stream stream = entry.Open())
                    {
                        stream.Write(image, 0, image.Length);
                    }
                }
                return memory.ToArray();
            }
        }
    }
}
