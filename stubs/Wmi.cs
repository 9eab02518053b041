// 替身：在非Windows系统上代替Windows的WMI（System.Management）。
// 实例来自环境变量 WMI_STUB_DATA 指定的JSON文件：{"类名": [{"属性": "值", ...}, ...]}。
// 只实现UsbDeviceDetector调用的成员，并真正执行其查询：
// SELECT * FROM 类名 [WHERE 属性 = '文本' | WHERE 属性 LIKE '模式']。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// WMI查询器替身
    /// </summary>
    internal class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex QueryPattern = new Regex(
            @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*(=|\sLIKE\s)\s*'((?:[^'\\]|\\.)*)')?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly string _query;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="query">WQL查询语句</param>
        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        /// <summary>
        /// 执行查询，返回符合条件的实例
        /// </summary>
        public List<ManagementObject> Get()
        {
            var match = QueryPattern.Match(_query);
            if (!match.Success)
            {
                // A query that does not parse throws ArgumentException here, while real WMI
                // reports an invalid query as a ManagementException and accepts far more WQL than
                // this single SELECT form.
                throw new ArgumentException($"不支持的查询: {_query}");
            }

            var className = match.Groups[1].Value;
            var property = match.Groups[2].Value;
            var text = Regex.Replace(match.Groups[4].Value, @"\\(.)", "$1", RegexOptions.Singleline);
            var likePattern = match.Groups[3].Value == "=" ? null : LikeToRegex(text);

            var results = new List<ManagementObject>();
            var path = Environment.GetEnvironmentVariable("WMI_STUB_DATA");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return results;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(path));
            foreach (var wmiClass in document.RootElement.EnumerateObject())
            {
                if (!wmiClass.Name.Equals(className, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                foreach (var instance in wmiClass.Value.EnumerateArray())
                {
                    var item = new ManagementObject(instance.EnumerateObject().ToDictionary(
                        p => p.Name, p => p.Value.GetString(), StringComparer.OrdinalIgnoreCase));
                    var value = item[property] as string;
                    if (property.Length == 0 || (value != null
                        && (likePattern?.IsMatch(value) ?? value.Equals(text, StringComparison.OrdinalIgnoreCase))))
                    {
                        results.Add(item);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// 把LIKE模式转换为正则：% 任意串，_ 任意一个字符，[...] 集合中的一个字符
        /// </summary>
        private static Regex LikeToRegex(string pattern)
        {
            var regex = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                var c = pattern[i];
                var close = c == '[' ? pattern.IndexOf(']', i + 1) : -1;
                if (c == '%')
                {
                    regex.Append(".*");
                }
                else if (c == '_')
                {
                    regex.Append('.');
                }
                else if (close > i)
                {
                    regex.Append('[').Append(Regex.Escape(pattern.Substring(i + 1, close - i - 1))).Append(']');
                    i = close;
                }
                else
                {
                    regex.Append(Regex.Escape(c.ToString()));
                }
            }
            return new Regex(regex.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }

    /// <summary>
    /// WMI实例替身
    /// </summary>
    internal class ManagementObject
    {
        /// <summary>
        /// Every value is held as a string or null here, while real WMI properties keep their CIM
        /// types; a missing property name gives null in this stub, while the real indexer throws
        /// ManagementException.
        /// </summary>
        private readonly Dictionary<string, string?> _properties;

        internal ManagementObject(Dictionary<string, string?> properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// 读取属性值，不存在时为null
        /// </summary>
        public object? this[string propertyName] =>
            _properties.TryGetValue(propertyName, out var value) ? value : null;
    }
}
