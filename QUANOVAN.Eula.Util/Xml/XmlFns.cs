/*
 * Static helpers that build and read an XmlDocument as a settings store. Values live either as
 * element text, or in a "value" attribute, optionally next to an "active" attribute holding "1" or
 * "0" that gates the Active readers. Add methods always append a new child, while Write methods
 * reuse the first matching direct child through CreateOrGetElement and then overwrite its text or
 * attribute. Generic overloads turn values into text with Convert.ToString. The typed readers
 * funnel text through TryConvert, which gives default(TValue) and false for null or empty text. A
 * last group re-indents documents through an in-memory writer.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using System.Text;
using System.IO;
namespace QUANOVAN.Eula.Util.Xml {
  public static class XmlFns {
    /**
         * 查找第一个指定的节点对象
         */
    public static XmlNode FindFirstElement(XmlDocument pDoc, string pElementName) {
      // GetElementsByTagName searches the whole document in document order, so the first match may
      // lie at any depth, not only under the root.
      XmlNodeList xnList = pDoc.GetElementsByTagName(pElementName);
      if (xnList != null && xnList.Count > 0)
        return xnList[0];
      else
        return null;
    }

    // 查找指定节点对象
    public static XmlNode FindElement(XmlDocument pDoc, XmlNode pParentNode, string pElementName) {
      // Only the children of pParentNode are searched. pDoc is not used.
      return pParentNode.SelectSingleNode(string.Format("./{0}", pElementName));
    }

    /**
     * 加入节点对象
     */
    public static XmlNode AddElement(XmlDocument pDoc, XmlNode pParentNode, string pValueName, string pValue) {
      // 创建node节点，单独说明:如果不在后面加上对节点的赋值则只要创建节点+pParentNode.AppendChild(node)即可
      XmlNode node = pDoc.CreateElement(pValueName);
      // Every call appends another sibling, so adding the same name twice yields two elements; use
      // WriteElement to update one in place.
      pParentNode.AppendChild(node);
      // InnerText replaces any existing children with a single text node; markup characters in
      // pValue are escaped when serialized.
      node.InnerText = pValue;
      // 返回创建的节点对象方便后续操作
      return node;
    }
    public static XmlNode AddElement<TValue>(XmlDocument pDoc, XmlNode pParentNode, string pValueName, TValue pValue) {
      // Convert.ToString formats with the current culture, and a null value becomes an empty
      // string.
      string vText = Convert.ToString(pValue);
      return AddElement(pDoc, pParentNode, pValueName, vText);
    }

    /**
     * 加入节点对象
     */
    public static XmlNode CreateOrGetElement(XmlDocument pDoc, XmlNode pParentNode, string pElementName) {
      // An existing child of pParentNode is returned; other parents' elements are not looked at.
      XmlNode node = pParentNode.SelectSingleNode(string.Format("./{0}", pElementName));
      // pElementName goes into an XPath step as is, so it must be a plain element name. A new
      // element is made only when no direct child matches, so repeated calls return the same node.
      if (ReferenceEquals(node, null)) {
        // 创建node节点，单独说明:如果不在后面加上对节点的赋值则只要创建节点+pParentNode.AppendChild(node)即可
        node = pDoc.CreateElement(pElementName);
        pParentNode.AppendChild(node);
      }
      // 返回创建的节点对象方便后续操作
      return node;
    }

    /**
     * 加入节点对象
     */
    public static XmlNode WriteElement(XmlDocument pDoc, XmlNode pParentNode, string pValueName, string pValue) {
      XmlNode node = CreateOrGetElement(pDoc, pParentNode, pValueName);
      // Because the node is reused, a second write overwrites the text instead of adding a
      // duplicate element.
      node.InnerText = pValue;
      // 返回创建的节点对象方便后续操作
      return node;
    }
    public static XmlNode WriteElement<TValue>(XmlDocument pDoc, XmlNode pParentNode, string pValueName, TValue pValue) {
      string vText = Convert.ToString(pValue);
      // 返回创建的节点对象方便后续操作
      return WriteElement(pDoc, pParentNode, pValueName, vText);
    }

    // Adds an attribute to a node
    public static void AddAttributeToNode(XmlDocument xmlDoc, XmlNode node, string attributeName, string attributeValue) {
      // An attribute that already exists is left with its old value; only WriteAttribute
      // overwrites.
      if (!ReferenceEquals(node.Attributes[attributeName], null))
        return;
      // The attribute is created by the node's own document, because appending an attribute that
      // belongs to another document throws.
      XmlAttribute xmlAttribute = xmlDoc.CreateAttribute(attributeName);
      xmlAttribute.Value = attributeValue;
      node.Attributes.Append(xmlAttribute);
    }
    public static void WriteAttribute(XmlDocument pDoc, XmlNode pNode, string pAttributeName, string pValue) {
      if (pNode == null)
        return;
      // A missing attribute takes the create path, whose duplicate check then passes; an existing
      // one has its Value overwritten in place.
      XmlNode xn = pNode.Attributes.GetNamedItem(pAttributeName);
      if (xn == null)
        AddAttributeToNode(pDoc, pNode, pAttributeName, pValue);
      else
        xn.Value = pValue;
    }
    public static void WriteAttribute<TValue>(XmlDocument pDoc, XmlNode pNode, string pAttributeName, TValue pValue) {
      string vText = Convert.ToString(pValue);
      WriteAttribute(pDoc, pNode, pAttributeName, vText);
    }

    /// <summary>
    /// 读取 element（节点）的值 
    /// </summary>
    /// <param name="pNode">节点</param>
    public static string ReadElement(this XmlNode pNode) {
      // A null node gives null, so reads can be chained straight onto a FindElement result that
      // found nothing.
      if (pNode == null)
        return null;
      // InnerText joins the text of all descendants, so an element with child elements returns
      // their combined text.
      return pNode.InnerText;
    }
    public static bool ReadElement<TValue>(this XmlNode pNode, out TValue pValue) {
      string vElValue = ReadElement(pNode);
      // This returns false for a missing node or empty text, because TryConvert rejects null and
      // empty strings.
      return TryConvert<TValue>(vElValue, out pValue);
    }
    public static TValue ReadElement<TValue>(this XmlNode pNode) {
      TValue vValue;
      ReadElement<TValue>(pNode, out vValue);
      // The success flag is dropped here, so a missing node yields default(TValue), for example 0
      // for int.
      return vValue;
    }
    public static TValue ReadElement<TValue>(this XmlNode pNode, TValue pDefaultValue) {
      TValue vValue;
      // The default is used only when TryConvert reports failure. For an int, any non-empty text
      // still counts as success, so the default covers a missing node, empty text or an enum text
      // that does not parse.
      if (!ReadElement<TValue>(pNode, out vValue))
        return pDefaultValue;
      return vValue;
    }

    /// <summary>
    /// 读取 attribute（属性）的值
    /// </summary>
    /// <param name="pNode">节点</param>
    /// <param name="pAttributeName">属性名称</param>
    public static string ReadAttribute(this XmlNode pNode, string pAttributeName) {
      if (pNode == null)
        return null;
      // Both a missing node and a missing attribute give null, while an attribute written as an
      // empty string gives "".
      XmlNode xn = pNode.Attributes.GetNamedItem(pAttributeName);
      if (xn == null)
        return null;
      return xn.Value;
    }
    public static bool TryReadAttribute<TValue>(this XmlNode pNode, string pAttributeName, out TValue pValue) {
      string vElValue = ReadAttribute(pNode, pAttributeName);
      // A missing or empty attribute yields default(TValue) and false before any conversion is
      // tried.
      if (string.IsNullOrEmpty(vElValue)) {
        pValue = default(TValue);
        return false;
      }
      return TryConvert(vElValue, out pValue);
    }
    public static TValue ReadAttribute<TValue>(this XmlNode pNode, string pAttributeName) {
      TValue vValue;
      TryReadAttribute(pNode, pAttributeName, out vValue);
      return vValue;
    }
    public static TValue ReadAttribute<TValue>(this XmlNode pNode, string pAttributeName, TValue pDefaultValue) {
      TValue vValue;
      // For example, with count="" and a default of 5 this returns 5, while count="7" returns 7.
      if (!TryReadAttribute(pNode, pAttributeName, out vValue))
        return pDefaultValue;
      return vValue;
    }

    /// <summary>
    /// 写入 active 状态
    /// </summary>
    /// <param name="pNode">节点</param>
    /// <param name="pActive">是否激活</param>
    public static void WriteActiveFlag(XmlDocument pDoc, XmlNode pNode, bool pActive) {
      // The flag is stored as "1" or "0", which ReadActiveFlag reads back as non-zero or zero.
      WriteAttribute(pDoc, pNode, "active", pActive ? "1" : "0");
    }

    /// <summary>
    /// 读取 active 状态
    /// </summary>
    /// <param name="pNode">节点</param>
    public static bool ReadActiveFlag(XmlNode pNode) {
      // A node counts as active only when the attribute exists and its value converts to a
      // non-zero int (0 is passed as the fallback). So active="1" gives true, while "0" or no
      // attribute gives false.
      if (!ReferenceEquals(pNode.Attributes["active"], null)) {
        if (DbValueConvert.ToInt(pNode.Attributes["active"].Value, 0) != 0)
          return true;
      }
      return false;
    }

    /// <summary>
    /// 获取节点的属性值
    /// </summary>
    /// <param name="pNode">节点</param>
    public static string GetActiveAttributeValue(XmlNode pNode, string pAttributeName) {
      // Three gates apply in turn: the node exists, it has an active attribute, and that attribute
      // is non-zero. Failing any of them gives null, the same as a missing target attribute.
      if (pNode == null) return null;
      if (ReferenceEquals(pNode.Attributes["active"], null))
        return null;
      int vActiveValue = DbValueConvert.ToInt(pNode.Attributes["active"].Value, 0);
      if (vActiveValue == 0)
        return null;
      // 获取属性值
      XmlNode xn = pNode.Attributes.GetNamedItem(pAttributeName);
      if (xn == null)
        return null;
      return xn.Value;
    }

    /// <summary>
    /// 获取节点的属性值
    /// </summary>
    /// <param name="pNode">节点</param>
    public static string GetActiveElementValue(XmlNode pNode) {
      if (pNode == null) return null;
      // Same gates as GetActiveAttributeValue; only an active node yields its InnerText.
      if (ReferenceEquals(pNode.Attributes["active"], null))
        return null;
      int vActiveValue = DbValueConvert.ToInt(pNode.Attributes["active"].Value, 0);
      if (vActiveValue == 0)
        return null;
      return pNode.InnerText;
    }
    public static bool TryGetActiveAttributeValue<TValue>(XmlNode pNode, string pAttributeName, out TValue pValue) {
      string vElValue = GetActiveAttributeValue(pNode, pAttributeName);
      // An inactive node's null reaches TryConvert as null, so callers see the same default and
      // false as for an absent value.
      return TryConvert<TValue>(vElValue, out pValue);
    }
    public static bool TryGetActiveElementValue<TValue>(XmlNode pNode, out TValue pValue) {
      string vElValue = GetActiveElementValue(pNode);
      return TryConvert<TValue>(vElValue, out pValue);
    }
    /// <summary>
    /// C# prefers this non-generic overload over the generic one for a bool out argument. Any
    /// non-empty text returns true, and the value comes from DbValueConvert.ToBool with false as
    /// the fallback.
    /// </summary>
    public static bool TryGetActiveElementValue(XmlNode pNode, out bool pValue) {
      string vElValue = GetActiveElementValue(pNode);
      if (string.IsNullOrEmpty(vElValue)) {
        pValue = false;
        return false;
      }
      pValue = DbValueConvert.ToBool(vElValue, false);
      return true;
    }
    /// <summary>
    /// This is the int counterpart, chosen over the generic overload. Non-empty text returns true,
    /// with 0 passed to DbValueConvert.ToInt as the fallback.
    /// </summary>
    public static bool TryGetActiveElementValue(XmlNode pNode, out int pValue) {
      string vElValue = GetActiveElementValue(pNode);
      if (string.IsNullOrEmpty(vElValue)) {
        pValue = 0;
        return false;
      }
      pValue = DbValueConvert.ToInt(vElValue, 0);
      return true;
    }

    /// <summary>
    /// 加入 Value 节点对象
    /// </summary>
    public static XmlNode AddValue(XmlDocument pDoc, XmlNode pParentNode, string pValueName, string pValue) {
      // 创建node节点，单独说明:如果不在后面加上对节点的赋值则只要创建节点+pParentNode.AppendChild(node)即可
      XmlNode node = pDoc.CreateElement(pValueName);
      pParentNode.AppendChild(node);
      // The value goes into a "value" attribute, not element text. On a fresh node, WriteAttribute
      // always takes its create path.
      WriteAttribute(pDoc, node, "value", pValue);
      // 返回创建的节点对象方便后续操作
      return node;
    }
    public static XmlNode AddValue<TValue>(XmlDocument pDoc, XmlNode pParentNode, string pValueName, TValue pValue) {
      string vText = Convert.ToString(pValue);
      return AddValue(pDoc, pParentNode, pValueName, vText);
    }
    public static XmlNode AddValueAndFlag(XmlDocument pDoc, XmlNode pParentNode, string pValueName, string pValue, bool pActive) {
      // 创建node节点，单独说明:如果不在后面加上对节点的赋值则只要创建节点+pParentNode.AppendChild(node)即可
      XmlNode node = pDoc.CreateElement(pValueName);
      pParentNode.AppendChild(node);
      // The active flag is written before the value, so the serialized attribute order is active
      // then value.
      WriteActiveFlag(pDoc, node, pActive);
      WriteAttribute(pDoc, node, "value", pValue);
      // 返回创建的节点对象方便后续操作
      return node;
    }
    public static XmlNode AddValueAndFlag<TValue>(XmlDocument pDoc, XmlNode pParentNode, string pValueName, TValue pValue, bool pActive) {
      string vText = Convert.ToString(pValue);
      return AddValueAndFlag(pDoc, pParentNode, pValueName, vText, pActive);
    }

    /// <summary>
    /// 加入 Value 节点对象
    /// </summary>
    public static XmlNode WriteValue(XmlDocument pDoc, XmlNode pParentNode, string pValueName, string pValue) {
      // 创建node节点，单独说明:如果不在后面加上对节点的赋值则只要创建节点+pParentNode.AppendChild(node)即可
      XmlNode node = CreateOrGetElement(pDoc, pParentNode, pValueName);
      // The existing child is reused and only its value attribute is overwritten; an active
      // attribute already on it is kept.
      WriteAttribute(pDoc, node, "value", pValue);
      // 返回创建的节点对象方便后续操作
      return node;
    }
    public static XmlNode WriteValue<TValue>(XmlDocument pDoc, XmlNode pParentNode, string pValueName, TValue pValue) {
      string vText = Convert.ToString(pValue);
      return WriteValue(pDoc, pParentNode, pValueName, vText);
    }
    public static bool ReadValue(XmlDocument pDoc, XmlNode pParentNode, string pValueName, out XmlNode pValueNode, out string pValue) {
      XmlNode node = FindElement(pDoc, pParentNode, pValueName);
      // False means only that the child element is missing. A present element without a "value"
      // attribute still returns true with a null value.
      if (node == null) {
        pValueNode = node;
        pValue = null;
        return false;
      }
      pValueNode = node;
      pValue = ReadAttribute(node, "value");
      return true;
    }
    public static bool ReadValue<TValue>(XmlDocument pDoc, XmlNode pParentNode, string pValueName, out XmlNode pValueNode, out TValue pValue) {
      string vText;
      if (ReadValue(pDoc, pParentNode, pValueName, out pValueNode, out vText)) {
        // Once the element is found, the result comes from TryConvert, so an empty value gives
        // false while pValueNode still holds the found node.
        return TryConvert(vText, out pValue);
      }
      pValue = default(TValue);
      return false;
    }
    public static string ReadValue(XmlDocument pDoc, XmlNode pParentNode, string pValueName) {
      string vValue;
      XmlNode vNode;
      // The success flag is ignored, so a missing element and a missing attribute both come back
      // as null.
      ReadValue(pDoc, pParentNode, pValueName, out vNode, out vValue);
      return vValue;
    }
    public static TValue ReadValue<TValue>(XmlDocument pDoc, XmlNode pParentNode, string pValueName) {
      TValue vValue;
      XmlNode vNode;
      // A missing element or unconvertible text returns default(TValue).
      ReadValue(pDoc, pParentNode, pValueName, out vNode, out vValue);
      return vValue;
    }
    public static bool ReadValueAndFlag(XmlDocument pDoc, XmlNode pParentNode, string pValueName, out XmlNode pValueNode, out string pValue, out bool pActive) {
      XmlNode node = FindElement(pDoc, pParentNode, pValueName);
      if (node == null) {
        pValueNode = node;
        pValue = null;
        pActive = false;
        return false;
      }
      pValueNode = node;
      pValue = ReadAttribute(node, "value");
      // The flag does not affect the return value: an inactive element still returns true, with
      // pActive false.
      pActive = ReadActiveFlag(node);
      return true;
    }
    public static bool ReadValueAndFlag<TValue>(XmlDocument pDoc, XmlNode pParentNode, string pValueName, out XmlNode pValueNode, out TValue pValue, out bool pActive) {
      string vText;
      if (ReadValueAndFlag(pDoc, pParentNode, pValueName, out pValueNode, out vText, out pActive)) {
        // As in the typed ReadValue, pActive and pValueNode are filled even when the conversion
        // fails.
        return TryConvert(vText, out pValue);
      }
      pValue = default(TValue);
      return false;
    }

    /// <summary>
    /// 查找带指定 column_name 属性的 field（存在返回）
    /// </summary>
    /// <param name="xmlDoc">The XML doc.</param>
    /// <param name="columnName">Name of the column.</param>
    /// <param name="fieldRoot">The field root.</param>
    public static XmlNode CreateOrGetFieldNodeByName(XmlDocument xmlDoc, string columnName, XmlNode fieldRoot) {
      // XPath 1.0 string literals have no escape, so a name containing an apostrophe is wrapped in
      // double quotes. For example, a'b becomes "a'b", while id becomes 'id'.
      string vNameLiteral = (columnName != null && columnName.Contains("'")) ? "\"" + columnName + "\"" : "'" + columnName + "'";
      // Only the fields directly under fieldRoot are searched.
      XmlNode fieldNode = fieldRoot.SelectSingleNode(string.Format("./field[@name = {0}]", vNameLiteral));
      // With no matching field directly under fieldRoot, a new field element is appended there and
      // returned, so the next call with the same name finds it.
      if (ReferenceEquals(fieldNode, null)) {
        // 建立一个<field></field>的元素
        XmlElement ele = xmlDoc.CreateElement("field");

        XmlAttribute nameAttr = xmlDoc.CreateAttribute("name");
        // The attribute gets the raw columnName; the quoting only applies to the XPath literal.
        nameAttr.Value = columnName;
        ele.Attributes.Append(nameAttr);

        fieldRoot.AppendChild(ele);
        return ele;
      }
      return fieldNode;
    }

    /// <summary>
    /// Indent an XML string.
    /// </summary>
    /// <param name="xml">The XML to indent.</param>
    /// <returns>The indented XML.</returns>
    public static string IndentXMLString_SAMPLE(string xml) {
      MemoryStream ms = new MemoryStream();
      // Create a XMLTextWriter that will send its output to a memory stream (file)
      XmlTextWriter xtw = new XmlTextWriter(ms, Encoding.Unicode);
      xtw.Formatting = Formatting.Indented;
      XmlDocument doc = new XmlDocument();
      // Load the unformatted XML text string into an instance
      // of the XML Document Object Model (DOM)
      doc.LoadXml(xml);
      // Write the formatted XML text to the memory stream
      doc.WriteContentTo(xtw);
      // The writer buffers its output, so without Flush the stream could still be empty or cut
      // short when it is read.
      xtw.Flush();
      // Have to rewind the MemoryStream in order to read
      // its contents.
      ms.Seek(0, SeekOrigin.Begin);
      // Read MemoryStream contents into a StreamReader.
      StreamReader sr = new StreamReader(ms);
      // Extract the text from the StreamReader.
      return sr.ReadToEnd();
    }
    public static string IndentXMLString(XmlDocument pDoc) {
      MemoryStream ms = new MemoryStream();
      XmlTextWriter xtw = new XmlTextWriter(ms, Encoding.Unicode);
      xtw.Formatting = Formatting.Indented;
      // Write the formatted XML text to the memory stream
      pDoc.WriteContentTo(xtw);
      xtw.Flush();
      // Have to rewind the MemoryStream in order to read
      // its contents.
      ms.Seek(0, SeekOrigin.Begin);
      // Read MemoryStream contents into a StreamReader.
      StreamReader sr = new StreamReader(ms);
      // Extract the text from the StreamReader.
      return sr.ReadToEnd();
    }
    public static string IndentXMLString(string xml) {
      XmlDocument doc = new XmlDocument();
      // LoadXml throws an XmlException for malformed input, before any formatting happens.
      doc.LoadXml(xml);
      return IndentXMLString(doc);
    }
    public static void IndentXmlDocument(XmlDocument pDoc) {
      string vNewText = IndentXMLString(pDoc);
      // Reloading replaces every node in pDoc, so node references held from before this call no
      // longer belong to the document's tree.
      pDoc.LoadXml(vNewText);
    }

    public static bool TryConvert<TValue>(string pValue, out TValue pNewValue) {
      // Null and empty text are rejected up front for every target type, returning default(TValue)
      // and false.
      if (string.IsNullOrEmpty(pValue)) {
        pNewValue = default(TValue);
        return false;
      }

      Type atype = typeof(TValue);
      if (atype.IsEnum) {
        // Enum.Parse accepts names or numbers; other text returns false.
        try {
          // Enum.Parse here is case-sensitive, and a numeric string parses even when no member has
          // that value.
          pNewValue = (TValue)Enum.Parse(atype, pValue);
          return true;
        }
        catch (ArgumentException) {
          pNewValue = default(TValue);
          return false;
        }
      }

      // 快速处理基础类型
      switch (Type.GetTypeCode(atype)) {
        case TypeCode.Boolean:
          // The boxing through object is needed because C# does not allow a direct cast from bool
          // to an unconstrained TValue.
          pNewValue = (TValue)(object)DbValueConvert.ToBool(pValue, false);
          return true;
        case TypeCode.Int16:
        case TypeCode.UInt16:
        case TypeCode.Int32: // = 9,
        case TypeCode.UInt32: // = 10,
          // The integer types up to 32 bits are parsed as an int with a fallback of 0 and then
          // widened, so unparsable text yields 0 while still returning true.
          pNewValue = (TValue)Convert.ChangeType(DbValueConvert.ToInt(pValue, 0), atype);
          return true;
        case TypeCode.Int64: // = 11,
        case TypeCode.UInt64: // = 12,
          // When ToNullableInt64 gives null, the ?? operator substitutes 0 before ChangeType
          // converts to Int64 or UInt64.
          pNewValue = (TValue)Convert.ChangeType(DbValueConvert.ToNullableInt64(pValue) ?? 0, atype);
          return true;
        case TypeCode.Decimal:
          decimal vDecimal;
          // The TryParse result is ignored: text that does not parse leaves vDecimal at 0 and
          // still returns true. NumberStyles.Number with the invariant culture reads "1,234.5" as
          // 1234.5.
          decimal.TryParse(pValue, NumberStyles.Number, CultureInfo.InvariantCulture, out vDecimal);
          pNewValue = (TValue)(object)vDecimal;
          return true;
      }

      TypeConverter tc = System.ComponentModel.TypeDescriptor.GetConverter(atype);
      if (tc != null) {
        // ConvertFromString uses the current culture, and a conversion failure surfaces as an
        // exception rather than a false return.
        pNewValue = (TValue)tc.ConvertFromString(pValue);
        return true;
      }

      object v = Convert.ChangeType(pValue, atype);
      pNewValue = (TValue)v;
      return true;
    }
  }
}
