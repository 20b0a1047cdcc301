using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Windows.Input;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// Lists of numbers (one number, prefix, suffix or "CLI;CLD" pair per line) used by filters (black/white lists),
    /// dialer campaigns and custom caller IDs. Each list is a text file &lt;BaseDirectory&gt;/NumberLists/[&lt;tenantId&gt;/]&lt;id&gt;.txt.
    /// </summary>
    public class NumberListsManager
    {
        readonly Dictionary<string, NumberList> _listsByKey = new Dictionary<string, NumberList>();

        internal static string GetDirectory(string tenantId)
        {
            var d = Path.Combine(StaticObjects.BaseDirectory, "NumberLists");
            if (!string.IsNullOrEmpty(tenantId)) d = Path.Combine(d, tenantId);
            return d;
        }

        static string Key(string tenantId, string listId) => (tenantId ?? "") + "/" + listId;

        internal void Register(NumberList list)
        {
            lock (_listsByKey) _listsByKey[Key(list.TenantId, list.Id)] = list;
        }

        internal void Unregister(NumberList list)
        {
            lock (_listsByKey) _listsByKey.Remove(Key(list.TenantId, list.Id));
        }

        /// <summary>
        /// The list of the tenant by ID, from its file; null when there is no such list.
        /// </summary>
        public NumberList GetList(string tenantId, string listId)
        {
            if (string.IsNullOrEmpty(listId)) return null;
            lock (_listsByKey)
            {
                if (_listsByKey.TryGetValue(Key(tenantId, listId), out NumberList list)) return list;
                if (!File.Exists(NumberList.GetFileName(tenantId, listId))) return null;
                return new NumberList(this, tenantId, listId);
            }
        }

        IEnumerable<NumberList> GetLists(string tenantId)
        {
            var d = GetDirectory(tenantId);
            if (Directory.Exists(d))
                foreach (var f in Directory.GetFiles(d, "*.txt"))
                    GetList(tenantId, Path.GetFileNameWithoutExtension(f));
            lock (_listsByKey)
                return _listsByKey.Values.Where(x => x.TenantId == (tenantId ?? "")).OrderBy(x => x.Id).ToList();
        }

        public IEnumerable<NumberList> Lists => GetLists(WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin);
        public IEnumerable<string> ListIds => new[] { "" }.Concat(Lists.Select(x => x.Id));

        /// <summary>
        /// The lists of the current tenant by an encrypted ID, which a shared link carries instead of the list ID.
        /// </summary>
        public IEnumerable<EncryptedListReference> ListsEncr => Lists.Select(x => new EncryptedListReference(x)).ToList();

        public class EncryptedListReference
        {
            public readonly NumberList NumberList;
            public string Id { get; }
            public EncryptedListReference(NumberList list)
            {
                NumberList = list;
                Id = StaticObjects.EncryptDemoEventMessage2(list.TenantId + "/" + list.Id);
            }
        }

        public static readonly string[] RowsSeparatorsS = { "new line", ",", ";", "space" };
        public IEnumerable<string> UploadFile_RowsSeparators => RowsSeparatorsS;
        public string UploadFile_RowsSeparator { get; set; } = "new line";

        internal static string[] SplitRows(string text, string rowsSeparator)
        {
            char[] separators;
            switch (rowsSeparator)
            {
                case ",": separators = new[] { ',', '\r', '\n' }; break;
                case ";": separators = new[] { ';', '\r', '\n' }; break;
                case "space": separators = new[] { ' ', '\t', '\r', '\n' }; break;
                default: separators = new[] { '\r', '\n' }; break;
            }
            return text.Split(separators, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length != 0).ToArray();
        }

        /// <summary>
        /// Creates (or replaces) the list named after the uploaded file.
        /// </summary>
        public void UploadFile(string fileName, byte[] data)
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            var id = Path.GetFileNameWithoutExtension(fileName);
            WebThreadContext.AssertValidId(id);
            var list = GetList(WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin, id) ?? new NumberList(this, WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin, id);
            list.ReplaceItems(SplitRows(Encoding.UTF8.GetString(data), UploadFile_RowsSeparator));
        }

        /// <summary>
        /// True when the list has the value, or (startsWith) a prefix of it; gives the matched item.
        /// </summary>
        public bool ItemExists(SipCall callA, string tenantId, string listId, string value, bool startsWith, out string matchedItem)
        {
            matchedItem = null;
            var list = GetList(tenantId, listId);
            if (list == null)
            {
                callA?.WriteErrorToRoutingBillingLog("number list '{0}' is not found", listId);
                return false;
            }
            return list.ItemExists(value ?? "", startsWith, out matchedItem);
        }

        /// <summary>
        /// True when the list has the pair "cli;cld".
        /// </summary>
        public bool CliAndCldExist(SipCall callA, string tenantId, string listId, string cli, string cld)
        {
            return ItemExists(callA, tenantId, listId, cli + ";" + cld, false, out string _);
        }

        /// <summary>
        /// True when the list has a suffix of the value; gives the matched suffix.
        /// </summary>
        public bool SuffixExists(SipCall callA, string tenantId, string listId, string value, out string matchedSuffix)
        {
            matchedSuffix = null;
            var list = GetList(tenantId, listId);
            if (list == null)
            {
                callA?.WriteErrorToRoutingBillingLog("number list '{0}' is not found", listId);
                return false;
            }
            return list.SuffixExists(value ?? "", out matchedSuffix);
        }

        /// <summary>
        /// The next item of the list in turn (the reading position is kept per reader key; null key: one shared
        /// position), starting again after the last item; null when the list is missing or empty.
        /// </summary>
        public string ReadLine(string tenantId, string listId, string readerKey)
        {
            var list = GetList(tenantId, listId);
            return list?.ReadNext(readerKey ?? "");
        }
    }

    public class NumberList : IDataElementForHtmlTable
    {
        readonly NumberListsManager _manager;
        public string TenantId { get; }
        public string Id { get; }
        List<string> _items;
        HashSet<string> _itemsHS;
        readonly Dictionary<string, int> _readPositions = new Dictionary<string, int>();

        public NumberList(NumberListsManager manager, string tenantId, string id)
        {
            _manager = manager;
            TenantId = tenantId ?? "";
            Id = id;
            var f = GetFileName(TenantId, id);
            SetItems(File.Exists(f) ? File.ReadAllLines(f).Select(x => x.Trim()).Where(x => x.Length != 0) : new string[0]);
            manager.Register(this);
        }

        internal static string GetFileName(string tenantId, string id) => Path.Combine(NumberListsManager.GetDirectory(tenantId), id + ".txt");

        void SetItems(IEnumerable<string> items)
        {
            lock (this)
            {
                _items = items.ToList();
                _itemsHS = new HashSet<string>(_items);
                _readPositions.Clear();
            }
        }

        void Save()
        {
            List<string> items;
            lock (this) items = _items.ToList();
            var f = GetFileName(TenantId, Id);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllLines(f, items);
        }

        internal void ReplaceItems(IEnumerable<string> items)
        {
            SetItems(items);
            Save();
        }

        /// <summary>
        /// Replaces the items by the rows (one per line) of the uploaded stream.
        /// </summary>
        public void ReplaceFile2(Stream stream)
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            using (var reader = new StreamReader(stream))
                ReplaceItems(NumberListsManager.SplitRows(reader.ReadToEnd(), "new line"));
        }

        void AppendItems(IEnumerable<string> items)
        {
            lock (this)
            {
                foreach (var x in items)
                    if (_itemsHS.Add(x)) _items.Add(x);
            }
            Save();
        }

        public int ItemsCount { get { lock (this) return _items.Count; } }

        public bool ItemExists(string value, bool startsWith, out string matchedItem)
        {
            lock (this)
            {
                if (_itemsHS.Contains(value)) { matchedItem = value; return true; }
                if (startsWith)
                    for (int len = value.Length - 1; len > 0; len--)
                        if (_itemsHS.Contains(value.Substring(0, len))) { matchedItem = value.Substring(0, len); return true; }
            }
            matchedItem = null;
            return false;
        }

        public bool SuffixExists(string value, out string matchedSuffix)
        {
            lock (this)
            {
                for (int start = 0; start < value.Length; start++)
                    if (_itemsHS.Contains(value.Substring(start))) { matchedSuffix = value.Substring(start); return true; }
            }
            matchedSuffix = null;
            return false;
        }

        internal string ReadNext(string readerKey)
        {
            lock (this)
            {
                if (_items.Count == 0) return null;
                _readPositions.TryGetValue(readerKey, out int i);
                if (i >= _items.Count) i = 0;
                _readPositions[readerKey] = i + 1;
                return _items[i];
            }
        }

        #region web UI
        public string NewItems { get; set; }
        public ICommand AddNewItems => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            AppendItems(NumberListsManager.SplitRows(NewItems ?? "", "new line"));
            NewItems = "";
        });

        public void AppendFile(string fileName, byte[] data)
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            AppendItems(NumberListsManager.SplitRows(Encoding.UTF8.GetString(data), _manager.UploadFile_RowsSeparator));
        }

        public string FilterDisplayPrefix { get; set; }
        const int MaxDisplayedItemsCount = 1000;

        public IEnumerable<Item> ItemsForUi
        {
            get
            {
                lock (this)
                    return _items.Where(x => string.IsNullOrEmpty(FilterDisplayPrefix) || x.StartsWith(FilterDisplayPrefix)).Take(MaxDisplayedItemsCount).Select(x => new Item(this, x)).ToList();
            }
        }

        public class Item : IDataElementForHtmlTable
        {
            readonly NumberList _list;
            readonly string _value;
            public Item(NumberList list, string value) { _list = list; _value = value; }
            public ICommand Remove => new DelegateCommand(() =>
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                lock (_list)
                {
                    _list._items.Remove(_value);
                    _list._itemsHS.Remove(_value);
                }
                _list.Save();
            });
            string IDataElementForHtmlTable.HtmlTableHeader => "<tr><th>Item</th><th></th></tr>";
            string IDataElementForHtmlTable.HtmlTableRow => string.Format("<tr><td>{0}</td><td><s3Button text='delete' command='Remove' refreshTable='true' /></td></tr>", HttpUtility.HtmlEncode(_value));
            string IDataElementForHtmlTable.Id => _value;
        }

        public ICommand Remove => new DelegateCommand(() =>
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            var f = GetFileName(TenantId, Id);
            if (File.Exists(f)) File.Delete(f);
            _manager.Unregister(this);
        });

        string IDataElementForHtmlTable.HtmlTableHeader => "<tr><th>Id</th><th>Items count</th><th></th></tr>";
        string IDataElementForHtmlTable.HtmlTableRow => string.Format(
            "<tr><td>{0}</td><td>{2}</td><td><a href='/NumberListDetails.html?id={1}'>details...</a> <s3Button text='delete' command='Remove' refreshTable='true' confirmation='Do you really want to delete the list?' /></td></tr>",
            HttpUtility.HtmlEncode(Id), HttpUtility.UrlEncode(Id), ItemsCount);
        string IDataElementForHtmlTable.Id => Id;
        #endregion
    }
}
