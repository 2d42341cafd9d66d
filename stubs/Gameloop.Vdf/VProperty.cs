// Gameloop.Vdf 与 Gameloop.Vdf.JsonConverter 的小型替代品：本机的包源不提供这两个包。
using System.Collections.Generic;

namespace Gameloop.Vdf.Linq
{
    // VDF 中的一个键及其值：值为字符串，或为按文件顺序排列的子属性块
    public class VProperty
    {
        public VProperty(string key, string value)
        {
            Key = key;
            Value = value;
        }

        /// <summary>
        /// Gameloop.Vdf instead holds a block as a VObject value, not a child list.
        /// </summary>
        public VProperty(string key, List<VProperty> children)
        {
            Key = key;
            Children = children;
        }

        public string Key { get; }

        // 字符串值；为块时为 null
        public string Value { get; }

        // 块中的子属性；为字符串值时为 null
        public List<VProperty> Children { get; }
    }
}
