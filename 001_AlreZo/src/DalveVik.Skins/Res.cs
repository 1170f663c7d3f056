/*
 * Reads files embedded in this assembly by manifest resource name and returns them as bytes,
 * image, icon or UTF-8 text; every accessor goes through Bytes, so a missing name always ends in
 * FileNotFoundException.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;

namespace DalveVik.Skins
{
    // Eingebettete Dateien des Programms (im Projekt mit LogicalName = Dateiname).
    public static class Res
    {
        public static byte[] Bytes(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) throw new FileNotFoundException("Eingebettete Datei fehlt: " + name, name);
                MemoryStream m = new MemoryStream();
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        public static Image Bild(string name)
        {
            using (MemoryStream m = new MemoryStream(Bytes(name)))
            using (Image b = Image.FromStream(m))
                return new Bitmap(b);
        }

        public static Icon Icon(string name)
        {
            using (MemoryStream m = new MemoryStream(Bytes(name)))
                return new Icon(m);
        }

        public static string Text(string name)
        {
            using (StreamReader r = new StreamReader(new MemoryStream(Bytes(name)), Encoding.UTF8))
                return r.ReadToEnd();
        }
    }
}
