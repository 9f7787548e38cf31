// Замена библиотеки fastJSON (её нет в NuGet): только то, что вызывает программа,
// с передачей работы сериализатору JavaScriptSerializer из .NET Framework.
using System.Web.Script.Serialization;

namespace fastJSON
{
    public static class JSON
    {
        /// <summary>Разбирает JSON: объект приходит как Dictionary&lt;string, object&gt;</summary>
        public static object Parse(string json)
        {
            return new JavaScriptSerializer().DeserializeObject(json);
        }

        /// <summary>Пишет объект (его открытые поля и свойства) в JSON</summary>
        public static string ToJSON(object obj)
        {
            return new JavaScriptSerializer().Serialize(obj);
        }
    }
}
