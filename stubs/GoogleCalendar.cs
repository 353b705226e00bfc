// Stand-in for the Google Calendar client (Google.Apis.Calendar.v3, not served here) and for the calendar
// server behind it: one in-process store for the whole process, starting with the calendar "primary".
// Only the members that PushPull calls; an unknown calendar or event fails with GoogleApiException 404.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService
    {
        public static class Scope
        {
            public const string Calendar = "https://www.googleapis.com/auth/calendar";
        }

        // calendar id -> its entry and its events, shared by every service of the process.
        private static readonly Dictionary<string, CalendarListEntry> calendars = new Dictionary<string, CalendarListEntry>
        {
            { "primary", new CalendarListEntry { Id = "primary", Summary = "primary" } }
        };
        private static readonly Dictionary<string, List<Event>> store = new Dictionary<string, List<Event>>
        {
            { "primary", new List<Event>() }
        };

        /// <summary>
        /// The initializer is ignored here; the real service uses it for its credentials and HTTP
        /// client.
        /// </summary>
        public CalendarService(BaseClientService.Initializer initializer)
        {
            CalendarList = new CalendarListResource();
            Events = new EventsResource();
            Colors = new ColorsResource();
        }

        public CalendarListResource CalendarList { get; }
        public EventsResource Events { get; }
        public ColorsResource Colors { get; }

        internal static T Locked<T>(Func<T> work)
        {
            lock (store)
            {
                return work();
            }
        }

        internal static List<CalendarListEntry> AllCalendars()
        {
            return calendars.Values.ToList();
        }

        internal static List<Event> EventsOf(string calendarId)
        {
            if (calendarId == null || !store.TryGetValue(calendarId, out var events))
                throw NotFound("calendar " + calendarId);
            return events;
        }

        internal static GoogleApiException NotFound(string what)
        {
            return new GoogleApiException("calendar", "Not Found: " + what) { HttpStatusCode = HttpStatusCode.NotFound };
        }
    }

    public class CalendarListResource
    {
        public ListRequest List()
        {
            return new ListRequest();
        }

        public class ListRequest
        {
            public CalendarList Execute()
            {
                return new CalendarList { Items = CalendarService.Locked(CalendarService.AllCalendars) };
            }
        }
    }

    public class EventsResource
    {
        public ListRequest List(string calendarId)
        {
            return new ListRequest(calendarId);
        }

        public Request<Event> Insert(Event body, string calendarId)
        {
            return new Request<Event>(() =>
            {
                var stored = body.Copy();
                stored.Id = Guid.NewGuid().ToString("N");
                CalendarService.EventsOf(calendarId).Add(stored);
                return stored.Copy();
            });
        }

        public Request<Event> Update(Event body, string calendarId, string eventId)
        {
            return new Request<Event>(() =>
            {
                var events = CalendarService.EventsOf(calendarId);
                var index = events.FindIndex(e => e.Id == eventId);
                if (index < 0)
                    throw CalendarService.NotFound("event " + eventId);
                var stored = body.Copy();
                stored.Id = eventId;
                events[index] = stored;
                return stored.Copy();
            });
        }

        public Request<string> Delete(string calendarId, string eventId)
        {
            return new Request<string>(() =>
            {
                if (CalendarService.EventsOf(calendarId).RemoveAll(e => e.Id == eventId) == 0)
                    throw CalendarService.NotFound("event " + eventId);
                return string.Empty;
            });
        }

        public class Request<T>
        {
            private readonly Func<T> work;

            internal Request(Func<T> work)
            {
                this.work = work;
            }

            public T Execute()
            {
                return CalendarService.Locked(work);
            }
        }

        public class ListRequest
        {
            public enum OrderByEnum
            {
                StartTime,
                Updated
            }

            private readonly string calendarId;

            internal ListRequest(string calendarId)
            {
                this.calendarId = calendarId;
            }

            public int? MaxResults { get; set; }
            public DateTime? TimeMin { get; set; }
            public DateTime? TimeMax { get; set; }
            public bool? SingleEvents { get; set; }
            // Deleted events are removed from the store, so there are none to show.
            public bool? ShowDeleted { get; set; }
            public OrderByEnum? OrderBy { get; set; }

            /// <summary>
            /// SingleEvents and OrderBy have no effect: events always come sorted by start and
            /// recurring ones are never expanded. MaxResults cuts the list with no next page token,
            /// where Google returns one for the rest.
            /// </summary>
            public Data.Events Execute()
            {
                return CalendarService.Locked(() => new Data.Events
                {
                    Items = CalendarService.EventsOf(calendarId)
                        .Where(e => TimeMin == null || When(e.End) > TimeMin)
                        .Where(e => TimeMax == null || When(e.Start) < TimeMax)
                        .OrderBy(e => When(e.Start))
                        .Take(MaxResults ?? 250)
                        .Select(e => e.Copy())
                        .ToList()
                });
            }

            private static DateTime When(EventDateTime time)
            {
                return time.Date == null ? time.DateTime.Value : DateTime.Parse(time.Date);
            }
        }
    }

    public class ColorsResource
    {
        public GetRequest Get()
        {
            return new GetRequest();
        }

        public class GetRequest
        {
            private static readonly string[] calendarColors =
            {
                "#ac725e", "#d06b64", "#f83a22", "#fa573c", "#ff7537", "#ffad46", "#42d692", "#16a765",
                "#7bd148", "#b3dc6c", "#fbe983", "#fad165", "#92e1c0", "#9fe1e7", "#9fc6e7", "#4986e7",
                "#9a9cff", "#b99aff", "#c2c2c2", "#cabdbf", "#cca6ac", "#f691b2", "#cd74e6", "#a47ae2"
            };

            private static readonly string[] eventColors =
            {
                "#a4bdfc", "#7ae7bf", "#dbadff", "#ff887c", "#fbd75b", "#ffb878", "#46d6db", "#e1e1e1",
                "#5484ed", "#51b749", "#dc2127"
            };

            /// <summary>
            /// The palettes are fixed here; the real request fetches them from Google, foreground
            /// colours included.
            /// </summary>
            public Colors Execute()
            {
                return new Colors { Calendar = Palette(calendarColors), Event__ = Palette(eventColors) };
            }

            // Ids run from "1" in the order of the palette.
            private static IDictionary<string, ColorDefinition> Palette(string[] backgrounds)
            {
                return backgrounds.Select((background, i) => new { background, i })
                    .ToDictionary(c => (c.i + 1).ToString(), c => new ColorDefinition { Background = c.background });
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class CalendarList
    {
        public IList<CalendarListEntry> Items { get; set; }
    }

    public class CalendarListEntry
    {
        public string Id { get; set; }
        public string Summary { get; set; }
    }

    public class Events
    {
        public IList<Event> Items { get; set; }
    }

    public class Event
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public EventDateTime Start { get; set; }
        public EventDateTime End { get; set; }
        public string ColorId { get; set; }
        public string RecurringEventId { get; set; }

        internal Event Copy()
        {
            var copy = (Event)MemberwiseClone();
            copy.Start = Start?.Copy();
            copy.End = End?.Copy();
            return copy;
        }
    }

    public class EventDateTime
    {
        public DateTime? DateTime { get; set; }
        // An all-day event's day as "yyyy-MM-dd"; its End is the day after the last.
        public string Date { get; set; }

        internal EventDateTime Copy()
        {
            return (EventDateTime)MemberwiseClone();
        }
    }

    public class Colors
    {
        public IDictionary<string, ColorDefinition> Calendar { get; set; }
        public IDictionary<string, ColorDefinition> Event__ { get; set; }
    }

    public class ColorDefinition
    {
        public string Background { get; set; }
    }
}
