using System;
using System.Resources;
using BrimeRel.Resources;

namespace LanguageResource
{
    /// <summary>The APP's own texts (AppResources), where ServerTraduction looks when the server's translations lack a key.</summary>
    public class TranslateExtension
    {
        public static readonly Lazy<ResourceManager> ResMgr = new Lazy<ResourceManager>(() => AppResources.ResourceManager);
    }
}
