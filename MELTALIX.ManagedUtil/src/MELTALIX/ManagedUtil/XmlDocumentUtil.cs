/*
 * Exposes XmlDocument editing through numeric handles and short error codes in place of object
 * references. XmlDocumentManager keeps a table of XmlDocumentContainer objects keyed by short
 * document handles. Each container keeps int handles for the nodes handed out, plus a reverse
 * dictionary, so asking for the same node twice returns the same handle. Most public methods
 * resolve the document handle, then the node handle through FindDocumentNode, act on the
 * XmlDocument, and map caught exceptions to XERR codes, writing results or INVALID_HANDLE through
 * ref parameters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;
using MELTALIX.ManagedUtilCommon;

namespace MELTALIX.ManagedUtil
{
	/// <summary>
	/// Keeps one document's handle table and its node-to-handle dictionary in step; AddNode and
	/// RemoveNode change both together.
	/// </summary>
	internal class XmlDocumentContainer
	{
		public XmlDocumentContainer(XmlDocument xmlDocument)
		{
			m_xmlDocument = xmlDocument;
			m_nodeHandles = new HandleManager<XmlNode>(int.MaxValue);
			m_nodes = new Dictionary<XmlNode, int>();
		}

		public XmlDocument MyDocument
		{
			get { return m_xmlDocument; }
		}

		/// <summary>
		/// Returns the existing handle when the node was registered before, and otherwise allocates
		/// a new one. Null input or an INVALID_HANDLE from the table gives INVALID_HANDLE. If
		/// writing the dictionary throws, the new handle is released before rethrowing, so neither
		/// map holds a half-registered node.
		/// </summary>
		public int AddNode(XmlNode node)
		{
			int handle = INVALID_HANDLE;

			if (node != null)
			{
				handle = FindNode(node);

				if (handle == INVALID_HANDLE)
				{
					handle = m_nodeHandles.Add(node);
					if (handle != INVALID_HANDLE)
					{
						try
						{
							m_nodes[node] = handle;
						}
						catch (Exception)
						{
							m_nodeHandles.Remove(handle);
							throw;
						}
					}
				}
			}

			return handle;
		}

		/// <summary>
		/// Releases the handle and its dictionary entry, then recurses into direct children that
		/// also hold handles so their handles go too. The XmlNode itself stays in the tree.
		/// </summary>
		public XmlNode RemoveNode(int hNode)
		{
			XmlNode node = m_nodeHandles.Remove(hNode);
			if (node != null)
			{
				m_nodes.Remove(node);
				foreach (XmlNode childNode in node.ChildNodes)
				{
				int childHandle = FindNode(childNode);
				if (childHandle != INVALID_HANDLE)
					RemoveNode(childHandle);
				}
			}

			return node;
		}

		private int FindNode(XmlNode node)
		{
			int handle;
			if (node == null || !m_nodes.TryGetValue(node, out handle))
				handle = INVALID_HANDLE;

			return handle;
		}

		public XmlNode FindNode(int hNode)
		{
			return m_nodeHandles.Find(hNode);
		}

		/// <summary>
		/// Drops every reference; the container cannot be used afterwards because its maps are
		/// null.
		/// </summary>
		public void Destroy()
		{
			m_xmlDocument = null;
			m_nodeHandles.RemoveAll();
			m_nodeHandles = null;
			m_nodes.Clear();
			m_nodes = null;
		}

		private XmlDocument							m_xmlDocument;
		private HandleManager<XmlNode>				m_nodeHandles;
		private Dictionary<XmlNode, int>			m_nodes;
		private static int							INVALID_HANDLE = -1;
	}

	/// <summary>
	/// The short-returning methods report their outcome as an XERR code, where XERR_SUCCESS is 0.
	/// </summary>
	public class XmlDocumentManager
	{
		private const short XERR_SUCCESS = 0;
		private const short XERR_INVALIDARG = 274;
		private const short XERR_MEMALLOC = 546;
		private const short XERR_IOERROR = 264;
		private const short XERR_PARSE = 543;
		private const short XERR_XPATH = 544;
		private const short XERR_INVALID_CHILD_ADD = 545;

		private HandleManager<XmlDocumentContainer> m_xmlDocuments;

	public XmlDocumentManager()
	{
		m_xmlDocuments = new HandleManager<XmlDocumentContainer>(short.MaxValue);
	}

	/// <summary>
	/// Destroys each container before emptying the table, so node maps are released along with the
	/// document handles.
	/// </summary>
	public void Clear()
	{
		ReadOnlyCollection<XmlDocumentContainer> xmlDocs = m_xmlDocuments.Values;

		if (xmlDocs != null)
		{
			foreach (XmlDocumentContainer xmlDoc in xmlDocs)
			{
				xmlDoc.Destroy();
			}
		}

		m_xmlDocuments.RemoveAll();
	}
	/// <summary>
	/// Builds a document that holds an XML 1.0 declaration followed by a root element in nameSpace,
	/// then registers it. The inner try keeps a registration failure (XERR_MEMALLOC) apart from
	/// failures while building, such as an invalid root name, which the outer handlers map to
	/// XERR_PARSE or XERR_INVALIDARG. On any failure hDoc is INVALID_HANDLE.
	/// </summary>
	public short CreateDocument(string rootElement, string nameSpace, ref short hDoc)
	{
		XmlDocument document = null;
		short error = XERR_SUCCESS;
		XmlDeclaration newChild = null;
		XmlElement createElm = null;

		try
		{
			document = new XmlDocument();
			newChild = document.CreateXmlDeclaration("1.0", null, null);
			document.AppendChild(newChild);
			createElm = document.CreateElement(rootElement, nameSpace); 
			document.AppendChild(createElm);
			
			try
			{
				hDoc = (short)m_xmlDocuments.Add(new XmlDocumentContainer(document));
			}
			catch (Exception)
			{
				error = XERR_MEMALLOC;
				hDoc = (short)INVALID_HANDLE;
			}
		}
		catch (XmlException)
		{
			error = XERR_PARSE;
			hDoc = (short)INVALID_HANDLE;
		}
		catch (ArgumentException)
		{
			error = XERR_INVALIDARG;
			hDoc = (short)INVALID_HANDLE;
		}
		catch (Exception)
		{
			// Some other error
			error = XERR_INVALIDARG;
			hDoc = (short)INVALID_HANDLE;
		}

		return error;
	}

	/// <summary>
	/// Registers a document the caller built. Null gives XERR_INVALIDARG and leaves hDoc untouched;
	/// an INVALID_HANDLE from the table is reported as XERR_MEMALLOC.
	/// </summary>
	public short AddDocument(XmlDocument document, ref short hDoc)
	{
		short error = XERR_INVALIDARG;

		if (document != null)
		{
			try
			{
				hDoc = (short)m_xmlDocuments.Add(new XmlDocumentContainer(document));
				error = (hDoc == INVALID_HANDLE ? XERR_MEMALLOC : XERR_SUCCESS);
			}
			catch (Exception)
			{
				error = XERR_MEMALLOC;
				hDoc = (short)INVALID_HANDLE;
			}
		}

		return error;
	}

	public short GetDocument(short hDoc, ref XmlDocument document)
	{
		short error = XERR_INVALIDARG;
		// Cleared first, so the caller receives null on any error.
		document = null;

		if (hDoc != INVALID_HANDLE)
		{
			XmlDocumentContainer docCont = m_xmlDocuments.Find(hDoc);
			if (docCont != null)
			{
				document = docCont.MyDocument;
				error = XERR_SUCCESS;
			}
		}

		return error;
	}

	/// <summary>
	/// Removes the handle and destroys the container, which invalidates every node handle of that
	/// document; the XmlDocument object itself is left unchanged.
	/// </summary>
	public short CloseDocument(short hDoc)
	{
		short error = XERR_INVALIDARG;
		XmlDocumentContainer doc = m_xmlDocuments.Remove(hDoc);
		if (doc != null)
		{
			doc.Destroy();
			error = XERR_SUCCESS;
		}

		return error;
	}

	public short SaveDocument(short hDoc, string filePath)
	{
		short error = XERR_SUCCESS;
		XmlDocumentContainer xmlDoc = m_xmlDocuments.Find(hDoc);

		if (xmlDoc != null)
		{
			try
			{
				xmlDoc.MyDocument.Save(filePath);
			}
			catch (XmlException)
			{
				error = XERR_PARSE;
			}
			catch (IOException)
			{
				error = XERR_IOERROR;
			}
			catch (UnauthorizedAccessException)
			{
				error = XERR_IOERROR;
			}
			catch (Exception)
			{
				error = XERR_INVALIDARG;
			}
		}

		return error;
	}

	/// <summary>
	/// A document with no root element gives a null node; AddNode then returns INVALID_HANDLE while
	/// the result stays XERR_SUCCESS.
	/// </summary>
	public short GetDocumentRootNode(short hDoc, ref int hNode)
	{
		XmlDocumentContainer xmlDoc;
		short error = XERR_SUCCESS;
		XmlNode node = null;

		xmlDoc = m_xmlDocuments.Find(hDoc);
		if (xmlDoc != null)
		{
			try
			{
				node = xmlDoc.MyDocument.DocumentElement;
				hNode = xmlDoc.AddNode(node);
			}
			catch (Exception)
			{
				error = XERR_INVALIDARG;
				hNode = INVALID_HANDLE;
			}
		}

		return error;
	}

	/// <summary>
	/// Runs the XPath query from the document node. When nothing matches, hNode keeps whatever the
	/// caller passed in and the result is still XERR_SUCCESS. A malformed query gives XERR_XPATH.
	/// </summary>
	public short SelectSingleNode(short hDoc, string query, ref int hNode)
	{
		XmlDocumentContainer cont;
		short error = XERR_SUCCESS;
		XmlNode node = null;

		cont = m_xmlDocuments.Find(hDoc);
		if (cont != null)
		{
			try
			{
				node = cont.MyDocument.SelectSingleNode(query); 
				if (node != null)
				{ 
					hNode = cont.AddNode(node); 
				}
			}
			catch (System.Xml.XPath.XPathException)
			{
				error = XERR_XPATH;
				hNode = INVALID_HANDLE;
			}
			catch (Exception)
			{
				error = XERR_INVALIDARG;
				hNode = INVALID_HANDLE;
			}
		}

		return error;
	}

	/// <summary>
	/// The parent also gets a handle in the same container. For the root element the parent is the
	/// XmlDocument node, so a handle to that node is returned. The document node has no parent, so
	/// it gives XERR_INVALIDARG.
	/// </summary>
	public short GetParentNode(short hDoc, int hNode, ref int hParentNode)
	{
		short error = XERR_SUCCESS;
		XmlNode node = FindDocumentNode(hDoc, hNode);

		if (node != null && node.ParentNode != null)
		{
			XmlDocumentContainer cont = m_xmlDocuments.Find(hDoc);
			hParentNode = cont.AddNode(node.ParentNode);
		} 
		else
		{
			error = XERR_INVALIDARG;
			hParentNode = INVALID_HANDLE;
		}

		return error;
	}

	/// <summary>
	/// Counts every child node, including text and comment nodes, not just elements; -1 means the
	/// handle was unknown.
	/// </summary>
	public short GetChildNodeCount(short hDoc, int hNode, ref int count)
	{
		short error = XERR_SUCCESS;
		XmlNode node = FindDocumentNode(hDoc, hNode);

		if (node != null)
			count = node.ChildNodes.Count;
		else
		{
			error = XERR_INVALIDARG;
			count = -1;
		}

		return error;

	}

	/// <summary>
	/// childIndex must lie in 0..Count-1; with three children, index 3 is rejected with
	/// XERR_INVALIDARG.
	/// </summary>
	public short GetChildNode(short hDoc, int hNode, int childIndex, ref int hChildNode)
	{
		short error = XERR_SUCCESS;
		XmlNode node = FindDocumentNode(hDoc, hNode);

		if (node != null && childIndex >= 0 && node.ChildNodes.Count > childIndex) 
		{
			XmlDocumentContainer cont = m_xmlDocuments.Find(hDoc);
			hChildNode = cont.AddNode(node.ChildNodes[childIndex]);
		} 
		else
		{
			error = XERR_INVALIDARG;
			hChildNode = INVALID_HANDLE;
		}

		return error;
	}

	public short GetNodeName(short hDoc, int hNode, ref string name)
	{
		short error = XERR_SUCCESS;
		XmlNode node = FindDocumentNode(hDoc, hNode);

		if (node != null) 
			name = node.Name;
		else 
		{
			error = XERR_INVALIDARG;
			name = string.Empty;
		}

		return error;
	}

	/// <summary>
	/// Works only on nodes that IsXmlNodeAllowValue accepts: InnerText of &lt;a&gt;x&lt;/a&gt;
	/// gives "x", and &lt;a/&gt; gives an empty string.
	/// </summary>
	public short GetNodeValue(short hDoc, int hNode, ref string value)
	{
		short error = XERR_SUCCESS;
		XmlNode node = FindDocumentNode(hDoc, hNode);

		if (IsXmlNodeAllowValue(node))
			value = node.InnerText;
		else 
		{
			error = XERR_INVALIDARG;
			value = string.Empty;
		}

		return error;
	}

	/// <summary>
	/// Attributes is null for non-element nodes, so those give XERR_INVALIDARG with count -1.
	/// </summary>
	public short GetAttributeCount(short hDoc, int hNode, ref short count)
	{
		short error = XERR_SUCCESS;
		XmlNode node = FindDocumentNode(hDoc, hNode);

		if (node != null && node.Attributes != null) 
			count = (short)node.Attributes.Count;
		else
		{
			error = XERR_INVALIDARG;
			count = -1;
		}

		return error;
	}

	public short GetAttributeName(short hDoc, int hNode, short index, ref string name)
	{
		short error = XERR_SUCCESS;
		XmlNode node = FindDocumentNode(hDoc, hNode);

		if (node != null && node.Attributes != null && index >= 0 && node.Attributes.Count > index) 
			name = node.Attributes[index].Name;
		else
		{
			error = XERR_INVALIDARG;
			name = string.Empty;
		}

		return error;
	}

	/// <summary>
	/// Uses the case-insensitive lookup in FindDocumentNodeAttribute, so asking for "ID" finds an
	/// attribute named "id".
	/// </summary>
	public short GetAttributeValue(short hDoc, int hNode, string name, ref string value)
	{
		short error = XERR_SUCCESS;
		XmlAttribute attrib = null;
		XmlNode node = FindDocumentNode(hDoc, hNode);
		if (node != null)
			attrib = FindDocumentNodeAttribute(node, name);

		if (attrib != null) 
			value = attrib.Value;
		else 
		{
			error = XERR_INVALIDARG;
			value = string.Empty;
		}

		return error;
	}

	public short GetAttributeValue(short hDoc, int hNode, short index, ref string value)
	{
		short error = XERR_SUCCESS;
		XmlNode node = FindDocumentNode(hDoc, hNode);

		if (node != null && node.Attributes != null && index >= 0 && node.Attributes.Count > index) 
			value = node.Attributes[index].Value;
		else
		{
			error = XERR_INVALIDARG; 
			value = string.Empty;
		}

		return error;
	}

	/// <summary>
	/// Setting InnerText replaces any text child, which keeps the node in the one-text-child shape
	/// that IsXmlNodeAllowValue requires.
	/// </summary>
	public short SetNodeValue(short hDoc, int hNode, string value)
	{
		short error = XERR_SUCCESS;
		XmlNode node = FindDocumentNode(hDoc, hNode);
		if (IsXmlNodeAllowValue(node))
		{
			try
			{
				node.InnerText = value;
			}
			catch (Exception)
			{
				error = XERR_INVALIDARG;
			}
		}
		else
			error = XERR_INVALIDARG;

		return error;
	}

	/// <summary>
	/// Works only on elements. An existing attribute whose name matches case-insensitively is
	/// updated in place, so writing "id" when "Id" exists changes that attribute's value without
	/// adding a second one. Otherwise an empty attribute is created first and then given the value.
	/// </summary>
	public short SetAttributeValue(short hDoc, int hNode, string name, string value)
	{
		short error = XERR_SUCCESS;
		XmlElement elem = FindDocumentNode(hDoc, hNode) as XmlElement;
		if (elem != null)
		{
			try
			{
				XmlAttribute attrib = FindDocumentNodeAttribute(elem, name);
				if (attrib == null)
				{
					attrib = elem.SetAttributeNode(name, string.Empty);
				}
				if (attrib != null)
				{
					attrib.Value = value;
				}
			}
			catch (ArgumentException)
			{
				error = XERR_INVALIDARG;
			}
			catch (XmlException)
			{
				error = XERR_PARSE;
			}
			catch (Exception)
			{
				error = XERR_INVALIDARG;
			}
		}
		else
			error = XERR_INVALIDARG;

		return error;
	}

	/// <summary>
	/// Creates an element in the owning document, appends it under the node and registers it.
	/// AppendChild throws InvalidOperationException when the node cannot take an element child,
	/// such as a text node, and that maps to XERR_INVALID_CHILD_ADD.
	/// </summary>
	public short AddChildNode(short hDoc, int hNode, string name, string nameSpace, ref int hChildNode)
	{
		short error;
		XmlNode node = null;
		XmlNode newNode = null;
		XmlNode childNode = null;
		error = XERR_SUCCESS;
		node = FindDocumentNode(hDoc, hNode);

		if (node != null)
		{    
			XmlDocumentContainer doc = m_xmlDocuments.Find(hDoc);
			try
			{
				newNode = doc.MyDocument.CreateNode(XmlNodeType.Element, name, nameSpace);
				if (newNode != null)
				{
					childNode = node.AppendChild(newNode);
					if (childNode != null)
					{
						try
						{
							hChildNode = doc.AddNode(childNode);
						}    
						catch (Exception)
						{        
							error = XERR_MEMALLOC;        
							hChildNode = INVALID_HANDLE;        
							// Undoes the append so the tree holds no child the caller lacks a
							// handle for; the outer handlers then map the rethrown exception.
							node.RemoveChild(childNode);        
							throw;
						}
					}
				}
			}
			catch (InvalidOperationException)
			{
				error = XERR_INVALID_CHILD_ADD;
				hChildNode = INVALID_HANDLE;
			}
			catch (ArgumentException)
			{
				error = XERR_INVALIDARG;
				hChildNode = INVALID_HANDLE;
			}
			catch (XmlException)
			{
				error = XERR_PARSE;
				hChildNode = INVALID_HANDLE;
			}
			catch (Exception)
			{
				error = XERR_INVALIDARG;
				hChildNode = INVALID_HANDLE;
			}
		}

		return error;
	}

	/// <summary>
	/// Releases handles before detaching the node. The node returned by the container still has its
	/// ParentNode, so the detach can reach the parent; a node without a parent is only
	/// unregistered.
	/// </summary>
	public short RemoveNode(short hDoc, int hNode)
	{
		XmlNode node;
		short error = XERR_SUCCESS;
		XmlDocumentContainer doc = m_xmlDocuments.Find(hDoc);
		if (doc != null)
		{
			try
			{
				node = doc.RemoveNode(hNode);
				if (node != null && node.ParentNode != null)
				{
					node.ParentNode.RemoveChild(node);
				}
			}
			catch (Exception)
			{
				error = XERR_INVALIDARG;
			}
		}
		else
			error = XERR_INVALIDARG;

		return error;
	}

		/// <summary>
		/// Returns null when either handle is unknown; every caller checks for null before using
		/// the node.
		/// </summary>
		private XmlNode FindDocumentNode(short hDoc, int hNode)
		{
			XmlNode node = null;
			XmlDocumentContainer doc = m_xmlDocuments.Find(hDoc);
			if (doc != null)
				node = doc.FindNode(hNode);

			return node;
		}

		/// <summary>
		/// Scans linearly and returns the first attribute whose Name equals name, ignoring case
		/// under the invariant culture. Returns null when nothing matches or the node has no
		/// attribute collection.
		/// </summary>
		private XmlAttribute FindDocumentNodeAttribute(XmlNode node, string name)
		{
			XmlAttribute nodeAttrib = null;
			if (node != null && node.Attributes != null)
				foreach (XmlAttribute attrib in node.Attributes)
				{
				if (attrib.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
				{
					nodeAttrib = attrib;
					break;
				}
				}

			return nodeAttrib;
		}

		private XmlAttribute FindDocumentNodeAttribute(short hDoc, int hNode, string name)
		{
			XmlAttribute attrib = null;
			XmlNode node = FindDocumentNode(hDoc, hNode);
			if (node != null)
				attrib = FindDocumentNodeAttribute(node, name);

			return attrib;
		}

		/// <summary>
		/// True only for an element with no children or with exactly one Text child;
		/// &lt;a&gt;&lt;b/&gt;&lt;/a&gt; and an element holding only CDATA are refused.
		/// </summary>
		private bool IsXmlNodeAllowValue(XmlNode node)
		{
			bool allowValue = false;
			if (node != null && node.NodeType == XmlNodeType.Element)
			{
				if (!node.HasChildNodes)
					allowValue = true;
				else if (node.ChildNodes.Count == 1)
					allowValue = (node.ChildNodes[0].NodeType == XmlNodeType.Text);
			}

			return allowValue;
		}
		/// <summary>
		/// Marks an unknown handle; it is compared against both the short document handles and the
		/// int node handles.
		/// </summary>
		private static int								INVALID_HANDLE = -1;
	}
}
