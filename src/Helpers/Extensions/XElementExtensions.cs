/*
 * LINQ to XML helpers that add a child element and look up children by local name only, so
 * elements in any XML namespace match; a null element gives null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace VirtualCamera.Helpers.Extensions
{
    static class XElementExtensions
    {
        /// <summary>
        /// 新增子節點 name, 內容為 value
        /// </summary>
        public static void InsertNodeValue(this XElement element, string name, object value)
        {
            // The XElement constructor turns value into text content; a null value is ignored and
            // gives an empty element.
            element?.Add(new XElement(name, value));
        }

        /// <summary>
        /// 不論命名空間, 取得名稱為 name 的子節點
        /// </summary>
        public static IEnumerable<XElement> ElementsWithoutNamespace(this XElement element, string name, bool ignoreCase)
        {
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // Only direct children are searched, not deeper descendants, and the query is lazy.
            return element?.Elements().Where(q => string.Equals(q.Name.LocalName, name, comparison));
        }

        /// <summary>
        /// 不論命名空間, 取得第一個名稱為 name 的子節點內容, 沒有時傳回 null
        /// </summary>
        public static string GetElementValueWithoutNamespace(this XElement element, string name)
        {
            // Matching is case-sensitive; with several matches only the first in document order is
            // read, and its Value joins the text of all its descendants.
            return element?.ElementsWithoutNamespace(name, false).FirstOrDefault()?.Value;
        }
    }
}
