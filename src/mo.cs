/*
 * Loads a binary translation file into three lookup tables and answers string lookups from them,
 * returning the input unchanged when nothing was loaded or nothing matches. Init finds the file
 * path in a locale ini file in the application folder, falls back to a fixed file name there, and
 * calls load. load reads a header, a table of per-entry records and two blocks of null-terminated
 * UTF-8 strings. Each record's flag bits decide which tables receive its pair. Every lookup first
 * checks m_bHaveMo, which only a successful load from Init sets.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace calrivio
{
    public class mo : Singleton<mo>
    {
        /// <summary>
        /// Header read first from the file: id must equal MO_BOM, num counts the node records that
        /// follow, and msgid_size and msgstr_size give the byte lengths of the two string blocks.
        /// </summary>
        public struct mo_header_t
        {
            public UInt32 id;
            public UInt32 ver;
            public UInt32 type;
            public UInt32 num;
            public UInt32 msgid_size;
            public UInt32 msgstr_size;
            public UInt32 reserve1;
            public UInt32 reserve2;
        };

        /// <summary>
        /// Pack = 1 makes each record 9 bytes: one flags byte followed by two offsets into the
        /// msgid and msgstr blocks, with no padding between them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct mo_node_info_t
        {
            public byte flags;
            public uint msgid_offset;
			public uint msgstr_offset;
		};

		/// <summary>
		/// Key for the two msg_item maps; default struct equality compares both str and len, so a
		/// stored "Open" (len 4) is missed by a lookup passing len 5.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		public struct msg_item
		{
			public string str;
			public int len;
		};

		public struct trans_item
		{
			public bool need_delete;
			public string str;
		};

		/// <summary>
		/// The string-keyed map also gains an entry, marked need_delete, for each missed lookup in
		/// getText(string).
		/// </summary>
		private Dictionary<msg_item, string> m_utf8map;
		private Dictionary<msg_item, string> m_csvxml_map;
		private Dictionary<string, trans_item> m_ucs2map;

		private byte[] m_msgid_buffer;
		/// <summary>
		/// Raw string blocks kept after load; the node offsets index into them, and each string
		/// ends at a zero byte.
		/// </summary>
		private byte[] m_msgid_list;
		private byte[] m_msgstr_buffer;
		private byte[] m_msgstr_list;

		/// <summary>
		/// Once true, load returns true at once without reading any file; Init resets it.
		/// </summary>
		private bool m_initialised = false;

		public mo()
		{
			TRACE.TraceLn("mo :mo");
			Init();
		}

		/// <summary>
		/// Clears all three maps when the singleton is finalised.
		/// </summary>
		~mo()
		{
			m_utf8map.Clear();
			m_csvxml_map.Clear();
			foreach (var Item in m_ucs2map)
			{
				trans_item item = Item.Value;
				if (item.need_delete)
				{
					item.str = null;
				}
			}
			m_ucs2map.Clear();
		}

		/// <summary>
		/// Clears the tables and m_bInit so Init can run again; m_bHaveMo stays set, so lookups run
		/// against the emptied tables and return their input.
		/// </summary>
		public void Release()
		{
			TRACE.TraceLn("mo Release");
			m_bInit = false;
			m_utf8map.Clear();
            m_csvxml_map.Clear();
			foreach (var Item in m_ucs2map)
			{
				trans_item item = Item.Value;
				if (item.need_delete)
				{
					item.str = null;
				}
			}
			m_ucs2map.Clear();
		}

		public void Init()
		{
			TRACE.TraceLn("mo :Init");
			// Repeat calls return before any state is rebuilt.
			if (m_bInit)
			{
				TRACE.ErrorLn("mo :m_bInit");
				return;
			}
			// Reads the four ASCII bytes as one UInt32 in machine byte order; load compares the
			// header id against it.
			byte[] tmo = Encoding.UTF8.GetBytes("BCMO");
			MO_BOM = BitConverter.ToUInt32(tmo, 0);

			m_initialised = false;
			m_utf8map = new Dictionary<msg_item, string>();
			m_csvxml_map = new Dictionary<msg_item, string>();
			m_ucs2map = new Dictionary<string, trans_item>();
			

			CPath Folder = new CPath("", true, 0, 0);
			CPath.ToggleFullPath(ref Folder);
			string szPath = Folder.str;

			szPath = string.Format("{0}/{1}.ini", szPath, "locale");
			INIParser ini = new INIParser();
			ini.Open(szPath, false);
			string szMoPath = ini.ReadValue("Intl", "mofile", "");
			// An empty or missing mofile entry selects the fallback file beside the ini file.
			if(string.IsNullOrEmpty(szMoPath))
			{
				szMoPath = string.Format("{0}/{1}", Folder.str, "888888");
				TRACE.TraceLn("Load mo file :szMoPath=" + szMoPath);
				if(!File.Exists(szMoPath))
				{
					TRACE.ErrorLn("Load mo file fail: File Not Exists;szMoPath=" + szMoPath);
					szPath = string.Empty;
				}
			}
			// If load fails, m_bHaveMo stays false and every lookup returns its input.
			if(!string.IsNullOrEmpty(szMoPath))
			{
				if(load(szMoPath))
				{
					TRACE.TraceLn("Load mo file successed: " + szMoPath);
					m_bHaveMo = true;
				}
				else
				{
					TRACE.ErrorLn("Load mo file fail: " + szMoPath);
				}
			}

			// Set whatever the load outcome, so Init will not retry until Release.
			m_bInit = true;
		}

		public bool load(string mofile)
		{
			if (m_initialised)
				return true;

			UInt32 i;
			UInt32 uiOffset = 0;

			mo_node_info_t[] minfo = null;
			byte[] msgid_buffer = null;
			byte[] msgid_list = null;
			byte[] msgstr_buffer = null;
			byte[] msgstr_list = null;

			if (!File.Exists(mofile))
			{
				return false;
			}

			FileStream fs = new FileStream(mofile, FileMode.Open, FileAccess.Read, FileShare.Read);
			if(null == fs)
			{
				TRACE.ErrorLn("Open mofile failed: " + mofile);
				fs.Dispose();
				return false;
			}

			//read mo_hdr
			mo_header_t mo_hdr = new mo_header_t();
			if (Read<mo_header_t>(fs, ref mo_hdr) <= 0)
			{
				fs.Dispose();
				return false;
			}

			// Rejects files whose id differs or whose record count is zero or at least 0x00ffffff.
			if (mo_hdr.id != MO_BOM || mo_hdr.num == 0 ||
				mo_hdr.num >= 0x00ffffff)
			{
				TRACE.ErrorLn("Invalid mo header: " + mofile);
				fs.Dispose();
				return false;
			}

			minfo = new mo_node_info_t[mo_hdr.num];
			if (minfo == null)
			{
				fs.Dispose();
				return false;
			}
			// Node records follow the header directly, in file order.
			for (i = 0; i < mo_hdr.num; i++)
			{
				if (Read(fs, ref minfo[i]) <= 0)
				{
					fs.Dispose();
					return false;
				}
			}

			// A four-byte value precedes each string block and is read before that block.
			if (Read<UInt32>(fs, ref uiOffset) <= 0 && uiOffset != MO_BOM)
			{
				fs.Dispose();
				return false;
			}

			msgid_buffer = new byte[mo_hdr.msgid_size + 4];
			msgid_list = new byte[mo_hdr.msgid_size];
			if (fs.Read(msgid_list, 0, (Int32)mo_hdr.msgid_size) <= 0)
			{
				fs.Dispose();
				return false;
			}

			if (Read<UInt32>(fs, ref uiOffset) <= 0 && uiOffset != MO_BOM)
			{
				fs.Dispose();
				return false;
			}

			msgstr_buffer = new byte[mo_hdr.msgstr_size + 4];
			msgstr_list = new byte[mo_hdr.msgstr_size];
			if (fs.Read(msgstr_list, 0, (Int32)mo_hdr.msgstr_size) <= 0)
			{
				fs.Dispose();
				return false;
			}
			fs.Dispose();

			m_msgid_buffer = msgid_buffer;
			m_msgid_list = msgid_list;
			m_msgstr_buffer = msgstr_buffer;
			m_msgstr_list = msgstr_list;
			m_utf8map.Clear();

			// One record can enter several maps when more than one of its flag bits is set.
			for (i = 0; i < mo_hdr.num; i++)
			{
				uint oset; 
				int len;
				
				mo_node_info_t md = minfo[i];
				if ((md.flags & 1) == 1 ||
					(md.flags & 64) == 64)
				{
					oset = md.msgstr_offset;
					len = StrLen(m_msgstr_list, (Int32)oset);
					// An empty or out-of-range string makes load return false with m_initialised
					// still false, though entries already added stay in the maps.
					if (len <= 0)
					{
						TRACE.ErrorLn("mo load:nLen<=0");
						return false;
					}

					string szStr = Encoding.UTF8.GetString(m_msgstr_list, (Int32)oset, len);

					oset = md.msgid_offset;
					len = StrLen(m_msgid_list, (Int32)md.msgid_offset);
					if (len <= 0)
					{
						TRACE.ErrorLn("mo load:nLen<=0 szStr=" + szStr);
						return false;
					}
					string id = Encoding.UTF8.GetString(m_msgid_list, (Int32)oset, len);

					trans_item item;
					item.need_delete = false;
					item.str = szStr;
					// A later record with the same id overwrites the earlier one.
					m_ucs2map[id] = item;
				}

				if ((md.flags & 2) == 2)
				{
					/* id(len)=the original string
					 * str=the translated string
				         */
					oset = md.msgid_offset;
					len = StrLen(m_msgid_list, (Int32)md.msgid_offset);
					if (len <= 0)
					{
						TRACE.ErrorLn("mo load:nLen<=0");
						return false;
					}
					string id = Encoding.UTF8.GetString(m_msgid_list, (Int32)oset, len);

					oset = md.msgstr_offset;
					len = StrLen(m_msgstr_list, (Int32)oset);
					if (len <= 0)
					{
						TRACE.ErrorLn("mo load:nLen<=0 szStr=" + id);
						return false;
					}
					string szStr = Encoding.UTF8.GetString(m_msgstr_list, (Int32)oset, len);

					msg_item item;
					item.str = id;
					// len is the decoded char count, not the byte count: "Café" is 5 UTF-8 bytes
					// but len 4, so callers must pass char lengths.
					item.len = item.str.Length;
					m_utf8map[item] = szStr;
				}
				if ((md.flags & 4) == 4 ||
					(md.flags & 8) == 8)
				{
					/* id=the original string
					 * str=the translated string
				         */
					oset = md.msgid_offset;
					len = StrLen(m_msgid_list, (Int32)md.msgid_offset);
					if (len <= 0)
					{
						TRACE.ErrorLn("mo load:nLen<=0");
						return false;
					}
					string id = Encoding.UTF8.GetString(m_msgid_list, (Int32)oset, len);

					oset = md.msgstr_offset;
					len = StrLen(m_msgstr_list, (Int32)oset);
					if (len <= 0)
					{
						TRACE.ErrorLn("mo load:nLen<=0 szStr=" + id);
						return false;
					}
					string szStr = Encoding.UTF8.GetString(m_msgstr_list, (Int32)oset, len);

					msg_item item;
					item.str = id;
					item.len = item.str.Length;
					m_csvxml_map[item] = szStr;
				}
			}

			m_initialised = true;
			return true;
		}

		/// <summary>
		/// Writes entries through TRACE.ErrorLn; type 64 dumps the string-keyed map, 2 the first
		/// msg_item map, any other value the second, and a non-empty strDes keeps only keys
		/// containing it.
		/// </summary>
		public void Printf(uint type, string strDes = "")
		{
			if (m_bHaveMo == false)
			{
				return;
			}
			Dictionary<msg_item, string> tmpdic;

			if (type == 64)
			{
				foreach (var Item in m_ucs2map)
				{
					if (strDes != "")
					{
						if (Item.Key.IndexOf(strDes) < 0)
						{
							continue;
						}
					}
					TRACE.ErrorLn(Item.Key + " " + Item.Value.str);
				}
				return;
			}
			else
			{
				if (type == 2)
					tmpdic = m_utf8map;
				else
					tmpdic = m_csvxml_map;
				if(tmpdic.Count <= 0)
				{
					return;
				}
				foreach (var Item in tmpdic)
				{
					if (strDes != "")
					{
						if (Item.Key.str.IndexOf(strDes) < 0)
						{
							continue;
						}
					}
					TRACE.ErrorLn(Item.Key.str + " " + Item.Key.len + " " + Item.Value);
				}
			}
		}

		/// <summary>
		/// Type 2 searches m_utf8map and any other type m_csvxml_map; a hit needs both the text and
		/// utf8_len to match.
		/// </summary>
		public string getText(string utf8_str,int utf8_len,uint type)
		{
			if (m_bHaveMo == false)
			{
				return utf8_str;
			}
			if (string.IsNullOrEmpty(utf8_str))
			{
				return utf8_str;
			}
			var tmpdic = type == 2 ? m_utf8map : m_csvxml_map;
			if(tmpdic.Count <= 0)
			{
				return utf8_str;
			}
			msg_item key;
			key.str = utf8_str;
			key.len = utf8_len;
			string str;
			if (tmpdic.TryGetValue(key, out str))
			{
				return str;
			}
			
			return utf8_str;
		}

		/// <summary>
		/// A missed string is stored as mapping to itself, so the map grows by one entry per
		/// distinct untranslated string.
		/// </summary>
		public string getText(string ucs2_str)
		{
			if (m_bHaveMo == false)
			{
				return ucs2_str;
			}
			if (string.IsNullOrEmpty(ucs2_str))
			{
				return ucs2_str;
			}

			trans_item item;
			if (m_ucs2map.TryGetValue(ucs2_str, out item))
			{
				return item.str;
			}
			else
			{
				trans_item newItem;
				newItem.need_delete = true;
				newItem.str = ucs2_str;
				m_ucs2map[ucs2_str] = newItem;
				return ucs2_str;
			}
		}

		/// <summary>
		/// Builds mo_path\text_domain.mo; since load returns true once a file is loaded, a second
		/// file is not read.
		/// </summary>
		public bool init_intl(string mo_path,string text_domain)
		{
			if (string.IsNullOrEmpty(mo_path) || string.IsNullOrEmpty(text_domain))
			{
				return false;
			}

			string szFileName = mo_path + "\\" + text_domain + ".mo";
			if (load(szFileName) == false)
				return false;

			return true;
		}

		/// <summary>
		/// Int32.MaxValue stands for the string's own Length, e.g. "Save" becomes 4, which matches
		/// how load stores len.
		/// </summary>
		public string gettext_utf8(string utf8_msgid,int utf8_len, uint msgType)
		{
			if (!m_bHaveMo)
			{
				return utf8_msgid;
			}
			if (string.IsNullOrEmpty(utf8_msgid))
			{
				return utf8_msgid;
			}
			return getText(utf8_msgid, utf8_len == Int32.MaxValue ? utf8_msgid.Length : utf8_len, msgType);
		}

		public string gettext_ucs2(string ucs2_msgid)
		{
			if (!m_bHaveMo)
			{
				return ucs2_msgid;
			}
			if (string.IsNullOrEmpty(ucs2_msgid))
			{
				return ucs2_msgid;
			}
			return getText(ucs2_msgid);
		}

		/// <summary>
		/// Copies Marshal.SizeOf(T) bytes into unmanaged memory and marshals them into sValue,
		/// returning the byte count read; a short read leaves zeros in the unread tail, and the
		/// result is still assigned.
		/// </summary>
		private Int32 Read<T>(FileStream fs, ref T sValue)
		{
			Int32 nSize = Marshal.SizeOf(typeof(T));
			if (nSize == 0)
			{
				return 0;
			}

			object anyType = null;
			IntPtr buffPtr = Marshal.AllocHGlobal(nSize);
			byte[] dataBuff = new byte[nSize];

			Int32 nRead = fs.Read(dataBuff, 0, nSize);

			//convert to struct
			try
			{
				Marshal.Copy(dataBuff, 0, buffPtr, nSize);
				anyType = Marshal.PtrToStructure(buffPtr, typeof(T));
			}
			finally
			{
				Marshal.FreeHGlobal(buffPtr);
			}
			if (anyType != null)
			{
				sValue = (T)anyType;
			}

			return nRead;
		}

		/// <summary>
		/// Counts bytes from nOffset up to the first zero or the array end; an offset at or past
		/// the end gives 0, which load treats as failure.
		/// </summary>
		private Int32 StrLen(byte[] Buff, Int32 nOffset)
		{
			Int32 nLen = 0;

			if (nOffset >= Buff.Length)
				return nLen;

			for (Int32 i = nOffset; i < Buff.Length; i++)
			{
				if (Buff[i] == 0)
					break;
				nLen++;
			}
			return nLen;
		}

		/// <summary>
		/// Guards Init against running twice; Release clears it.
		/// </summary>
		private bool m_bInit = false;

		private uint MO_BOM = 0;

		/// <summary>
		/// Gates every lookup; only a successful load from Init sets it.
		/// </summary>
		private bool m_bHaveMo = false;
	}
}
