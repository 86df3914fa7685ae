using System.Collections.Generic;
using SQLite;

namespace BrimeRel.Models
{
    /**
     * \ingroup parent
     * \struct Category
     * \brief    A category of cares (server CareCategory).
     */
    public class Category
    {
        [PrimaryKey, NotNull]
        public int CategoryID { get; set; }
        public string Name { get; set; }
        /// <summary>An image as Base64 string</summary>
        public string ImgBase64 { get; set; }

        /// <summary>The cares of the category, read with BelvivexDataBaseSync.GetBelvivexCaresFromCatID.</summary>
        [Ignore]
        public List<BelvivexCare> ListCare { get; set; }
    }
}
