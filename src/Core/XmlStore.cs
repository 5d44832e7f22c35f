using System.IO;
using System.Xml.Serialization;

namespace Core
{
    /// <summary>
    /// Writes and reads the app's data as XML, in files and in message bodies.
    /// </summary>
    public static class XmlStore
    {
        public static byte[] ToBytes<T>(T data)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new XmlSerializer(typeof(T)).Serialize(stream, data);
                return stream.ToArray();
            }
        }

        public static T FromBytes<T>(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        /// <summary>
        /// Reads the file, or gives a new T where there is none yet.
        /// </summary>
        public static T Load<T>(string path) where T : new()
        {
            return File.Exists(path) ? FromBytes<T>(File.ReadAllBytes(path)) : new T();
        }

        public static void Save<T>(string path, T data)
        {
            File.WriteAllBytes(path, ToBytes(data));
        }
    }
}
