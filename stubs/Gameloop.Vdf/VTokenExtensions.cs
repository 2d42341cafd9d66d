// Gameloop.Vdf 与 Gameloop.Vdf.JsonConverter 的小型替代品：本机的包源不提供这两个包。
using System.Linq;
using Gameloop.Vdf.Linq;
using Newtonsoft.Json.Linq;

namespace Gameloop.Vdf.JsonConverter
{
    /// <summary>
    /// Unlike Gameloop.Vdf, only VProperty converts here, not VObject or VValue.
    /// </summary>
    public static class VTokenExtensions
    {
        // 转为 JProperty：块转为 JObject（保持文件顺序），值转为字符串
        public static JProperty ToJson(this VProperty property)
        {
            if (property.Children != null)
            {
                return new JProperty(property.Key, new JObject(property.Children.Select(c => c.ToJson())));
            }
            return new JProperty(property.Key, property.Value);
        }
    }
}
