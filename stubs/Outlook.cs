// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook, a host program reached through COM):
// a plain in-memory session with a calendar folder and categories, and only the members that PushPull calls.
// It is not a way into Outlook: PushPull still reaches Outlook only through COM, which Mono does not have.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType
    {
        olAppointmentItem = 1
    }

    public enum OlDefaultFolders
    {
        olFolderCalendar = 9
    }

    public enum OlUserPropertyType
    {
        olText = 1
    }

    public enum OlInspectorClose
    {
        olSave = 0,
        olDiscard = 1,
        olPromptForSave = 2
    }

    public enum OlRecurrenceState
    {
        olApptNotRecurring = 0,
        olApptMaster = 1,
        olApptOccurrence = 2,
        olApptException = 3
    }

    public enum OlCategoryColor
    {
        olCategoryColorNone = -1,
        olCategoryColorRed = 1,
        olCategoryColorOrange = 2,
        olCategoryColorPeach = 3,
        olCategoryColorYellow = 4,
        olCategoryColorGreen = 5,
        olCategoryColorTeal = 6,
        olCategoryColorOlive = 7,
        olCategoryColorBlue = 8,
        olCategoryColorPurple = 9,
        olCategoryColorMaroon = 10,
        olCategoryColorSteel = 11,
        olCategoryColorDarkSteel = 12,
        olCategoryColorGray = 13,
        olCategoryColorDarkGray = 14,
        olCategoryColorBlack = 15,
        olCategoryColorDarkRed = 16,
        olCategoryColorDarkOrange = 17,
        olCategoryColorDarkPeach = 18,
        olCategoryColorDarkYellow = 19,
        olCategoryColorDarkGreen = 20,
        olCategoryColorDarkTeal = 21,
        olCategoryColorDarkOlive = 22,
        olCategoryColorDarkBlue = 23,
        olCategoryColorDarkPurple = 24,
        olCategoryColorDarkMaroon = 25
    }

    public class Application
    {
        public NameSpace Session { get; } = new NameSpace();

        /// <summary>
        /// itemType is ignored and an appointment is always made; Outlook creates an item of the
        /// type asked for.
        /// </summary>
        public object CreateItem(OlItemType itemType)
        {
            return new AppointmentItem(Session);
        }
    }

    public class NameSpace
    {
        private readonly Dictionary<OlDefaultFolders, Folder> folders = new Dictionary<OlDefaultFolders, Folder>();

        public Categories Categories { get; } = new Categories();

        public Folder GetDefaultFolder(OlDefaultFolders folderType)
        {
            if (!folders.TryGetValue(folderType, out var folder))
                folders[folderType] = folder = new Folder();
            return folder;
        }
    }

    public class Folder
    {
        internal readonly List<object> stored = new List<object>();

        // Like Outlook, each read gives a new collection, so sorting or restricting it leaves the folder as it is.
        public Items Items => new Items(new List<object>(stored));
    }

    public class Items : IEnumerable
    {
        // One condition as PushPull writes it: [Field] op 'value', with '' for a quote inside the value.
        private static readonly Regex condition = new Regex(@"\[(\w+)\]\s*(>=|<=|<>|=|>|<)\s*'((?:[^']|'')*)'");
        private readonly List<object> items;

        public Items() : this(new List<object>())
        {
        }

        internal Items(List<object> items)
        {
            this.items = items;
        }

        /// <summary>
        /// Only stored here, with no recurring items to expand; Outlook adds each occurrence of a
        /// recurring appointment when this is set and the items are sorted by Start.
        /// </summary>
        public bool IncludeRecurrences { get; set; }

        public int Count => items.Count;

        public Items Add(object item)
        {
            items.Add(item);
            return this;
        }

        public void Sort(string property, object descending)
        {
            var field = property.Trim('[', ']');
            items.Sort((a, b) => Compare(FieldOf((_AppointmentItem)a, field), FieldOf((_AppointmentItem)b, field)));
            if (Equals(descending, true))
                items.Reverse();
        }

        // Keeps the items that meet every condition of the filter (conditions joined by AND).
        public Items Restrict(string filter)
        {
            return new Items(items.Where(i => Meets((_AppointmentItem)i, filter)).ToList());
        }

        public object Find(string filter)
        {
            return items.FirstOrDefault(i => Meets((_AppointmentItem)i, filter));
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        private static bool Meets(_AppointmentItem item, string filter)
        {
            // Text outside the pattern, such as AND, OR or NOT, is skipped and every condition
            // found must hold; Outlook's filter honours OR and NOT.
            foreach (Match m in condition.Matches(filter))
            {
                var field = FieldOf(item, m.Groups[1].Value);
                if (field == null)
                    return false;
                var text = m.Groups[3].Value.Replace("''", "'");
                var value = field is DateTime ? (object)DateTime.Parse(text) : text;
                var order = Compare(field, value);
                var holds = m.Groups[2].Value == "=" ? order == 0
                    : m.Groups[2].Value == "<>" ? order != 0
                    : m.Groups[2].Value == ">=" ? order >= 0
                    : m.Groups[2].Value == "<=" ? order <= 0
                    : m.Groups[2].Value == ">" ? order > 0
                    : order < 0;
                if (!holds)
                    return false;
            }
            return true;
        }

        // Start and End are the item's times; any other name is a user property, read as text (null when absent).
        private static object FieldOf(_AppointmentItem item, string name)
        {
            // Only Start, End and user properties can be read here; Outlook also filters and sorts
            // on built-in fields such as Subject.
            switch (name)
            {
                case "Start":
                    return item.Start;
                case "End":
                    return item.End;
                default:
                    var property = item.UserProperties.Find(name, Type.Missing);
                    return property == null ? null : Convert.ToString((object)property.Value);
            }
        }

        private static int Compare(object a, object b)
        {
            return a is string || b is string
                ? string.CompareOrdinal((string)a, (string)b)
                : Comparer.Default.Compare(a, b);
        }
    }

    public class _AppointmentItem
    {
        internal _AppointmentItem(NameSpace session)
        {
            Session = session;
        }

        public string Subject { get; set; }
        public string Body { get; set; }
        public string Location { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        // Minutes from Start to End.
        public int Duration => (int)(End - Start).TotalMinutes;
        public bool AllDayEvent { get; set; }
        // Category names, separated by commas.
        public string Categories { get; set; }
        public OlRecurrenceState RecurrenceState { get; set; }
        public UserProperties UserProperties { get; } = new UserProperties();
        public NameSpace Session { get; }

        // Files the item in its session's calendar folder.
        public void Save()
        {
            var calendar = Session.GetDefaultFolder(OlDefaultFolders.olFolderCalendar).stored;
            if (!calendar.Contains(this))
                calendar.Add(this);
        }

        // An appointment without attendees has no one to send to.
        public void Send()
        {
        }

        /// <summary>
        /// saveMode is ignored; Outlook saves, discards or prompts for unsaved changes as it says.
        /// </summary>
        public void Close(OlInspectorClose saveMode)
        {
        }

        /// <summary>
        /// Outlook moves a deleted item to the Deleted Items folder; here it only leaves the
        /// calendar.
        /// </summary>
        public void Delete()
        {
            Session.GetDefaultFolder(OlDefaultFolders.olFolderCalendar).stored.Remove(this);
        }
    }

    public class AppointmentItem : _AppointmentItem
    {
        internal AppointmentItem(NameSpace session) : base(session)
        {
        }
    }

    public class UserProperties
    {
        internal readonly List<UserProperty> properties = new List<UserProperty>();

        public UserProperty Add(string name, OlUserPropertyType type, object addToFolderFields, object displayFormat)
        {
            properties.RemoveAll(p => p.Name == name);
            var property = new UserProperty(this, name);
            properties.Add(property);
            return property;
        }

        public UserProperty Find(string name, object custom)
        {
            return properties.FirstOrDefault(p => p.Name == name);
        }
    }

    public class UserProperty
    {
        private readonly UserProperties owner;

        internal UserProperty(UserProperties owner, string name)
        {
            this.owner = owner;
            Name = name;
        }

        public string Name { get; }
        public dynamic Value { get; set; }

        public void Delete()
        {
            owner.properties.Remove(this);
        }
    }

    public class Categories : IEnumerable
    {
        private readonly List<Category> categories = new List<Category>();

        public Category Add(string name, object color)
        {
            var category = new Category { Name = name, Color = (OlCategoryColor)Convert.ToInt32(color) };
            categories.Add(category);
            return category;
        }

        public IEnumerator GetEnumerator()
        {
            return categories.GetEnumerator();
        }
    }

    public class Category
    {
        public string Name { get; set; }
        public OlCategoryColor Color { get; set; }
    }
}
