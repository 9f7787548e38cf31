/*
 * Reads and writes the program's settings as a text file of key=value lines. Load and Save choose
 * the file the same way: the default path under the user's application-data folder, replaced by a
 * sett.dat beside the executable if one exists, and Program.settFile replaces both when it is set.
 * The password is stored as the base64 of its characters after each is XORed with a fixed key, and
 * the same XOR reverses it on load.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;

namespace UK_GIS
{
    public class Settings
    {
        /// <summary>
        /// Static and reassigned by Load and Save, so the path chosen by one call stays in effect
        /// for later calls.
        /// </summary>
        public static string fName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "sett.dat");
        private static ushort secretKey = 136;

        public string login;
        public string passw;
        public string OGRN;
        public string proxy;
        public bool OnlyPositive;
        public string XLSFileName;
        public bool UseLastFile;
        public string server; //адрес сервера лицензий (если задан)
                
        public static Settings Load()
        {
            // Keys that are missing from the file keep their defaults: null strings and false
            // flags.
            Settings sett = new Settings();

            var fNam2 = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "sett.dat");
            if (File.Exists(fNam2))
                fName = fNam2;

            if (Program.settFile != null)
            {
                fName = Program.settFile;
            }

            if (File.Exists(fName))
            {
                var ss = File.ReadAllLines(fName);
                // A bad base64 value or an unparsable bool ends the loop, so lines after it are
                // skipped, but fields already set are kept and returned.
                try
                {
                    foreach (var str in ss)
                    {
                        // Only the text between the first and second '=' is used as the value, and
                        // values are trimmed.
                        var ss2 = str.Split('=');
                        if (ss2.Length >= 2)
                        {
                            var s2 = ss2[0].Trim();                           
                            var v2 = ss2[1].Trim();
                            switch (s2)
                            {
                                case "login":
                                    sett.login = v2;
                                    break;
                                case "passw":
                                    if (v2.StartsWith("SHA:"))
                                    {
                                        var v3 = v2.Substring(4);
                                        // Splitting on '=' also cuts off base64 padding, and each
                                        // trailing '=' leaves an empty piece. For
                                        // "passw=SHA:QUI=", ss2 is ["passw","SHA:QUI",""], so one
                                        // '=' is added back to get "QUI=".
                                        var bytes = Convert.FromBase64String(v3.PadRight(v3.Length + (ss2.Length-2), '='));
                                        v2 = Encoding.UTF8.GetString(bytes);
                                        v2 = EncodeDecrypt(v2, secretKey);
                                    }
                                    sett.passw = v2;
                                    break;
                                case "xls":
                                    sett.XLSFileName = v2;
                                    break;
                                case "OGRN":
                                    sett.OGRN = v2;
                                    break;
                                case "proxy":
                                    sett.proxy = v2;
                                    break;
                                case "UseLastFile":
                                    sett.UseLastFile = bool.Parse(v2);
                                    break;
                                case "server":
                                    sett.server = v2;
                                    break;
                                case "OnlyPositive":
                                    sett.OnlyPositive = bool.Parse(v2);
                                    break;
                            }
                        }
                    }
                }
                catch
                {

                }
            }
            return sett;
        }

        public void Save()
        {
            var str = "login=" + login + "\r\n";
            // An empty or null password writes no passw line, so Load leaves it null.
            if (!string.IsNullOrEmpty(passw))
            {
                var str2 = EncodeDecrypt(passw, secretKey);
                string encodedText = Convert.ToBase64String(Encoding.UTF8.GetBytes(str2));
                str += "passw=SHA:" + encodedText + "\r\n";
            }
            str += "xls=" + XLSFileName + "\r\n";
            str += "OGRN=" + OGRN + "\r\n";
            str += "proxy=" + proxy + "\r\n";
            str += "OnlyPositive=" + OnlyPositive.ToString() + "\r\n";
            str += "UseLastFile=" + UseLastFile.ToString() + "\r\n";
            // Written only when set, so an unset server is absent from the file rather than stored
            // as an empty value.
            if (!string.IsNullOrEmpty(server))
                str += "server=" + server + "\r\n";
            var fNam2 = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "sett.dat");
            if (File.Exists(fNam2))
                fName = fNam2;
            if (Program.settFile != null)
            {
                fName = Program.settFile;
            }

            File.WriteAllText(fName, str);
        }

        /// <summary>
        /// XOR with the same key undoes itself, so this one method both encodes for Save and
        /// decodes for Load.
        /// </summary>
        public static string EncodeDecrypt(string str, ushort secretKey)
        {
            char[] strNum = str.ToArray();
            string Result = "";
            foreach (var ch in strNum)
            {
                Result += TopSecret(ch, secretKey).ToString();
            }

            return Result;
        }

        public static char TopSecret(char character, ushort secretKey)
        {
            // Only the low 16 bits of the char are XORed.
            character = (char)(character ^ secretKey);
            return character;
        }

    }

}
