using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace TalroZo.Util
{
    public static class JsonHelper
    {
        /// <summary>
        /// The object's JSON text. [IgnoreDataMember] members and write-only properties stay out.
        /// </summary>
        public static string To<T>(T obj)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, obj);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
