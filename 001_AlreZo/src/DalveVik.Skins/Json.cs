/*
 * Thin wrappers over DataContractJsonSerializer for files and byte arrays. Lesen logs and returns
 * null on any failure, while AusBytes lets exceptions reach its caller. Schreiben serializes into
 * a ".neu" sibling and then moves it over the target, so a failed serialization leaves the old
 * file untouched.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace DalveVik.Skins
{
    // Ein kaputter Eintrag liefert null statt einer Ausnahme.
    public static class Json
    {
        public static T Lesen<T>(string path) where T : class
        {
            try
            {
                using (FileStream fs = File.OpenRead(path))
                {
                    DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(T));
                    return (T)s.ReadObject(fs);
                }
            }
            catch (Exception ex)
            {
                Log.Schreiben("JSON nicht lesbar " + path + ": " + ex.Message);
                return null;
            }
        }

        public static T AusBytes<T>(byte[] data) where T : class
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(T));
                return (T)s.ReadObject(ms);
            }
        }

        public static void Schreiben<T>(string path, T obj)
        {
            // Path.GetDirectoryName needs a folder part in path, and CreateDirectory does nothing
            // if that folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string neu = path + ".neu";
            using (FileStream fs = File.Create(neu))
            using (XmlDictionaryWriter w = JsonReaderWriterFactory.CreateJsonWriter(fs, Encoding.UTF8, true, true))
            {
                DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(T));
                s.WriteObject(w, obj);
            }
            // Between Delete and Move no file exists at path; an interruption there leaves only
            // the ".neu" file.
            if (File.Exists(path)) File.Delete(path);
            File.Move(neu, path);
        }

        public static byte[] Bytes<T>(T obj)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // ownsStream is false so the MemoryStream stays open after the writer is disposed.
                // Disposing the writer first flushes it, so ToArray sees the complete JSON.
                using (XmlDictionaryWriter w = JsonReaderWriterFactory.CreateJsonWriter(ms, Encoding.UTF8, false, true))
                {
                    DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(T));
                    s.WriteObject(w, obj);
                }
                return ms.ToArray();
            }
        }
    }
}
