using System;
using System.Threading.Tasks;
using ObviFen;

namespace BrimeRel
{
    public static class HelperExtensions
    {
        /// <summary>The bytes as hexadecimal text, "0A1B2C" (as SessionPageViewModel.StringToByteArray reads it back).</summary>
        public static string AsHexString(this byte[] data)
        {
            return Convert.ToHexString(data);
        }

        /// <summary>BeldarioServerCom.Callback as an extension: calls onFinish with the task's result.</summary>
        public static void Callback<T>(this Task<T> task, Action<T> onFinish)
        {
            BeldarioServerCom.Callback(task, onFinish);
        }
    }
}
