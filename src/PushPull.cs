/*
 * Moves one appointment's data between the scheduler's CalendarItem and an external calendar,
 * which is either Google Calendar through the Calendar v3 API or the local Outlook calendar
 * through COM interop. It also holds the push and pull operations for both. A constructor copies a
 * CalendarItem and PushPullArgs into public fields and, for the Outlook product, opens the default
 * calendar folder into OpenOutlook, which the Outlook methods read. The Google methods get a
 * CalendarService through an OAuth broker, may ask the user to pick a calendar, and turn events
 * into new PushPull records. Many methods report failures as a one-element list whose title starts
 * with "*ERROR: ". Change checks pair stored appointments with external ones by event id, and
 * deletion checks list stored ids missing from the external calendar.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FileHelpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;

namespace System.Windows.Forms.Calendar
{
    public class PushPull
    {
        /// <summary>
        /// Holds name parts split from an external subject line. Each getter first removes
        /// Environment.NewLine sequences and then trims spaces at both ends, so a stored " Ann"
        /// followed by a line break reads back as "Ann". Reading a getter whose backing field was
        /// never set throws, because Replace is called on a null string.
        /// </summary>
        public class SubjectLine
        {
            private string fname;

            public string Fname
            {
                get { return fname.Replace(Environment.NewLine, string.Empty).Trim(trimChars); }
                set { fname = value; }
            }

            private string lname;

            public string Lname
            {
                get { return lname.Replace(Environment.NewLine, string.Empty).Trim(trimChars); }
                set { lname = value; }
            }

            private string cname;

            public string Cname
            {
                get { return cname.Replace(Environment.NewLine, string.Empty).Trim(trimChars); }
                set { cname = value; }
            }

            private string osubject;

            public string OSubject
            {
                get { return osubject.Replace(Environment.NewLine, string.Empty).Trim(trimChars); }
                set { osubject = value; }
            }

            /// <summary>
            /// Only the space character is trimmed; tabs and other whitespace are kept.
            /// </summary>
            private char[] trimChars = new char[] { ' '};
        }

        /// <summary>
        /// The full constructor sets this to the first character of the executing assembly's path
        /// root, so a root of "D:\" gives "D".
        /// </summary>
        public string applicationDriveLetter;
        public int direction;
        public int product;
        public string title;
        public string firstName;
        public string lastName;
        public string companyName;
        public string description;
        public string location;
        public string starttime;
        public DateTime startdate;
        public string endtime;
        public DateTime enddate;
        public string userName;
        public string password;
        public string BelritecUser;
        /// <summary>
        /// A fresh CalendarItem that is handed to every PushPull the list methods create.
        /// </summary>
        public CalendarItem pCi;
        public string googleCalendarId;
        /// <summary>
        /// The Google list, update and delete calls run against this id. googleCalendarId is the
        /// value checked for the ask-which sentinel.
        /// </summary>
        public string PreferredGoogleCalendar;
        public Color apptcolor;
        /// <summary>
        /// Holds the ARGB integer of apptcolor when the record is built from a CalendarItem. Pulled
        /// Google events set it to -1, and pulled Outlook items store an Outlook category colour
        /// index or -1 instead.
        /// </summary>
        public int apptcolorid;
        public string eventId;
        public string eventApp;
        /// <summary>
        /// Copied from the CalendarItem and not read by the methods here.
        /// </summary>
        public bool exported;
        public bool imported;
        /// <summary>
        /// The colours file is parsed again through FileHelpers on every call to
        /// ConvertOutlookColor and GetOutlookColorArgb, and once more inside each matching category
        /// loop.
        /// </summary>
        public FileInfo colorsFile;
        /// <summary>
        /// Compared with SchedulerDB.NameOrder values in Name and ApptSubject to choose between
        /// first-last and last-comma-first ordering.
        /// </summary>
        public int nameOrder;
        public string apptType;
        public bool deleted;
        /// <summary>
        /// Ties a result back to the stored record. Deletion checks return only this value together
        /// with deleted set to true.
        /// </summary>
        public int recordNumber;
        /// <summary>
        /// Google colour id as a string key into the event palette, such as the value returned by
        /// ConvertToGoogleColor.
        /// </summary>
        public string googlecolorid;
        /// <summary>
        /// A non-empty group id switches the colour methods to groupApptColor when the appointment
        /// has no colour of its own.
        /// </summary>
        public string groupguid;
        public Color groupApptColor;
        public string recurEventId;
        public bool outlookError;

        /// <summary>
        /// Set to true when the user cancels the calendar picker. The empty list returned in that
        /// case looks the same as an empty calendar unless this flag is read.
        /// </summary>
        public bool CancelDialogSelect = false;
        /// <summary>
        /// Name of the Outlook user property that stores the scheduler's event id. It is used both
        /// in UserProperties.Find and inside Restrict filter text such as "[ApptId] = '...'".
        /// </summary>
        public string apptId = "ApptId";
        /// <summary>
        /// Names of the user properties that ApptSubject writes and GetOutlookSubject reads back.
        /// </summary>
        public string apptFirstName = "FirstName";
        public string apptLastName = "LastName";
        public string apptCompanyName = "CompanyName";
        public string apptFNameLabel = "First Name:";
        public string apptLNameLabel = "Last Name:";
        public string apptCNameLabel = "Company Name:";
        /// <summary>
        /// Shared helper used by FindGoogleEventColor(string). Each call overwrites its stored
        /// colour before reading it, so concurrent use would mix results.
        /// </summary>
        public GoogleColor gc = new GoogleColor();
        /// <summary>
        /// Neither constructor assigns this field, because the full constructor's parameter of the
        /// same name hides it. The records built by the list methods therefore receive this
        /// default-constructed PushPullArgs.
        /// </summary>
        public PushPullArgs ppa = new PushPullArgs();

        /// <summary>
        /// This is just a data structure for push/pull activity.
        /// </summary>
        public PushPull(PushPullArgs ppa, CalendarItem ci)
        {
            // Any exception while copying fields, such as one raised by a null ci, is shown in a
            // message box. Construction then continues with the remaining fields left at their
            // defaults.
            try
            {
                // Path.GetPathRoot gives a root such as "D:\", and the next line keeps only its
                // first character.
                applicationDriveLetter = Path.GetPathRoot(Assembly.GetExecutingAssembly().Location);
                applicationDriveLetter = applicationDriveLetter.Substring(0, 1);
                direction = ppa.direction;
                product = ppa.product;
                title = ci.AllNames;
                description = string.IsNullOrEmpty(ci.comment) ? string.Empty : ci.comment;
                location = ci.street;
                // TimeSpan formatting is used here, so a 9:30 start becomes "09:30:00".
                starttime = ci.StartDate.TimeOfDay.ToString();
                startdate = ci.StartDate;
                endtime = ci.EndDate.TimeOfDay.ToString();
                enddate = ci.EndDate;
                userName = ppa.userName;
                password = ppa.password;
                BelritecUser = ppa.loggedInUser;
                googleCalendarId = ppa.googleCalendarId;
                // Both ids start equal. Only googleCalendarId is tested against the ASKWHICH
                // sentinel later.
                PreferredGoogleCalendar = ppa.googleCalendarId;
                // pCi is a new CalendarItem on the same Calendar, not the ci passed in.
                pCi = new CalendarItem(ci.Calendar);
                apptcolor = ci.appointmentColor;
                // ToArgb packs alpha, red, green and blue into one int. Color.Empty gives 0, which
                // the Outlook colour checks treat as "no own colour".
                apptcolorid = ci.appointmentColor.ToArgb();
                eventApp = ci.EventApp; // outlook or google
                eventId = ci.EventId;
                firstName = ci.firstName;
                lastName = ci.lastName;
                companyName = ci.companyName;
                exported = ci.exported;
                imported = ci.imported;
                colorsFile = ppa.colorsFile;
                nameOrder = ppa.nameOrder;
                apptType = ci.apptType;
                deleted = ci.deleted;
                recordNumber = ci.recordNumber;
                googlecolorid = ci.googlecolorid;
                groupguid = ci.groupGUID;
                groupApptColor = ppa.groupApptColor;
                // Only the Outlook open below sets this flag to true.
                outlookError = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("*ERROR: " + ex.Message, "Belritec Scheduler", MessageBoxButtons.OK,
                    MessageBoxIcon.Hand);
            }

            // Outlook is opened only for the Outlook product. Otherwise OpenOutlook stays null,
            // and every Outlook method reads that field.
            if (ppa.product == (int)Source.Outlook)
            {
                try
                {
                    // Creates the COM class for this class id and casts it to the Outlook
                    // Application interface. If creating or reaching the object fails, control
                    // passes to the catch below.
                    var appCls = Type.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046"));
                    var app = Activator.CreateInstance(appCls) as Microsoft.Office.Interop.Outlook.Application;

                    // Keeps the session's default calendar folder. OpenOutlook is readonly, so
                    // only a constructor can set it.
                    OpenOutlook = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderCalendar) as Folder;
                }
                catch (Exception)
                {
                    // The flag lets callers tell that OpenOutlook is null. The message box appears
                    // from inside the constructor.
                    outlookError = true;
                    MessageBox.Show("Unable to locate an Outlook installation on this machine.", "Belritec Scheduler",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Hand);
                }
            }
        }

        /// <summary>
        /// Leaves every field at its default and opens no Outlook folder. The deletion checks use
        /// such records only to hold eventId and recordNumber.
        /// </summary>
        public PushPull()
        {
        }

        /// <summary>
        /// Builds a session object from the arguments alone. It stores them in ppa1, uses a
        /// CalendarItem with a null Calendar, and copies only the Google calendar id and the
        /// logged-in user. googleCalendarId stays null, which matches neither the sentinel nor the
        /// empty string, so the calendar picker branch is skipped.
        /// </summary>
        public PushPull(PushPullArgs ppa1)
        {
            this.ppa1 = ppa1;
            pCi = new CalendarItem(null);
            PreferredGoogleCalendar = ppa1.googleCalendarId;
            BelritecUser = ppa1.loggedInUser;
            outlookError = false;

            // Uses the same Outlook open as the full constructor, with the same error flag and
            // message.
            if (ppa1.product == (int)Source.Outlook)
            {
                try
                {
                    var appCls = Type.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046"));
                    var app = Activator.CreateInstance(appCls) as Microsoft.Office.Interop.Outlook.Application;

                    OpenOutlook = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderCalendar) as Folder;
                }
                catch (Exception)
                {
                    outlookError = true;
                    MessageBox.Show("Unable to locate an Outlook installation on this machine.", "Belritec Scheduler",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Hand);
                }
            }
        }


        #region GOOGLE
        /// <summary>
        /// A calendar id with this value, or an empty id, makes GetGoogleAppts and SendAppt2Google
        /// look for the preferred calendar or ask the user.
        /// </summary>
        private const string WhichCalendar = "ASKWHICH";

        /// <summary>
        /// Builds a CalendarService from the credential task started by Run and blocks on its
        /// Result. The token passed to Run cancels after 30 seconds. Any failure, including that
        /// cancellation surfacing as an AggregateException, returns null, and callers treat null as
        /// an authorization time-out.
        /// </summary>
        private CalendarService GetCalendarService()
        {
            CalendarService service;

            try
            {
                // HttpClientInitializer receives the resolved UserCredential, which authorizes
                // every request sent through this service.
                service = new CalendarService(new BaseClientService.Initializer
                {
                    HttpClientInitializer = Run(new[] { CalendarService.Scope.Calendar },
                            new CancellationTokenSource(new TimeSpan(0, 0, 30)).Token).Result,
                    // App name 
                    ApplicationName = "Belritec Scheduler"
                });
            }
            catch (Exception)
            {
                var ppNew = new PushPull(ppa, pCi) { title = "*ERROR: Authorization timed out." };
                List<PushPull> pp1 = new List<PushPull>() { ppNew };
                return null;
            }

            return service;
        }

        /// <summary>
        /// Starts OAuth authorization for the given scopes and returns the pending task. Tokens are
        /// cached in a FileDataStore keyed by the logged-in user field, under the fixed key "user".
        /// A synchronous throw is turned into a faulted task, so a task is returned in every case.
        /// </summary>
        private Task<UserCredential> Run(IEnumerable<string> scopes, CancellationToken ct)
        {
            Task<UserCredential> cred = null;

                try
                {
                    cred = GoogleWebAuthorizationBroker.AuthorizeAsync(
                        new ClientSecrets
                        {
                            ClientId = "YOUR_CLIENT_ID.apps.googleusercontent.com",
                            ClientSecret = "YOUR_CLIENT_SECRET"
                        },
                        scopes, "user", ct, new FileDataStore(BelritecUser));
                }
                catch (Exception ex)
                {
                    cred = Task.FromException<UserCredential>(ex);
                }

            return cred;
        }

        /// <summary>
        /// Each read starts a new, uncancellable authorization and polls it up to 120 times at 300
        /// ms intervals. It pumps the message loop with DoEvents on each pass so the UI stays
        /// responsive, which gives about 36 seconds before it returns null. A faulted task rethrows
        /// through Result into the caller's catch.
        /// </summary>
        UserCredential UserCredential
        {
            get
            {
                UserCredential cred = null;
                var credTask = Run(new[] { CalendarService.Scope.Calendar }, CancellationToken.None);
                for (int i = 0; i < 120; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(300);
                    if (credTask.IsCompleted)
                    {
                        cred = credTask.Result;
                        break;
                    }
                }
                return cred;
            }
        }

        /// <summary>
        /// Pulls events from today onward out of the chosen Google calendar and returns them as
        /// PushPull records. It authorizes twice, once through GetCalendarService and once through
        /// UserCredential. If either one yields null, it returns a single time-out record.
        /// </summary>
        public List<PushPull> GetGoogleAppts()
        {
            CalendarService service = GetCalendarService();
            UserCredential cred;

            try
            {
                cred = UserCredential;

                if (cred == null || service == null)
                {
                    PushPull pp = new PushPull(ppa, pCi) { title = "*ERROR: Authorization timed out." };
                    List<PushPull> pp1 = new List<PushPull>() { pp };
                    return pp1;
                }

                // An empty or sentinel id means no calendar is fixed yet. The stored preferred id
                // is used if it appears in the user's calendar list; otherwise the picker dialog
                // decides.
                if (googleCalendarId == WhichCalendar || googleCalendarId == String.Empty)
                {
                    var calendarItems = service.CalendarList.List().Execute().Items;
                    var items = new List<PushPull>();
                    // Matches by exact calendar id against the first page of the user's calendar
                    // list.
                    var preferredCalendar = calendarItems.Where(c => c.Id == PreferredGoogleCalendar).SingleOrDefault();

                    if (preferredCalendar == null)
                    {
                        // The picker is modal. OK stores its return value in both ids, Cancel sets
                        // CancelDialogSelect and returns an empty list, and any other result
                        // leaves both ids unchanged.
                        ExternalCalendarSelect ecs = new ExternalCalendarSelect(calendarItems);
                        ecs.ShowDialog();
                        switch (ecs.DialogResult)
                        {
                            case DialogResult.Cancel:
                                CancelDialogSelect = true;
                                return items;
                            case DialogResult.OK:
                                googleCalendarId = ecs.returnValue;
                                PreferredGoogleCalendar = googleCalendarId;
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        googleCalendarId = PreferredGoogleCalendar;
                    }
                }

                // Whenever a calendar was found or picked above, PreferredGoogleCalendar equals
                // googleCalendarId at this point.
                var events = Events(service, PreferredGoogleCalendar);

                return ImportedGoogleList(events, service.Colors); // Pull request
            }
            catch (HttpRequestException)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("There is no internet connection");
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine);
                sb.Append("An internet connection is required in order to ");
                sb.Append("push/pull appointments in Belritec Scheduler.");

                var ppNew = new PushPull(ppa, pCi) { title = "*ERROR: " + sb.ToString() };
                List<PushPull> pp1 = new List<PushPull>() { ppNew };

                return pp1;
            }
            catch (Exception ex)
            {
                // Any other failure puts the message and, if present, the inner exception's full
                // text into the error record's title.
                var ppNew = new PushPull(ppa, pCi) { title = "*ERROR: " + ex.Message + " " + ex.InnerException?.ToString() };
                List<PushPull> pp1 = new List<PushPull>() { ppNew };
                return pp1;
            }
        }

        /// <summary>
        /// Lists up to 5000 events from today to one year from now. SingleEvents expands recurring
        /// series into single instances, and ShowDeleted also returns cancelled events. Only the
        /// first page of the response is read.
        /// </summary>
        private static List<Event> GetDeletedEvents(CalendarService service, string googleCalendarId)
        {
            var request = service.Events.List(googleCalendarId);
            request.MaxResults = 5000;
            request.TimeMin = DateTime.Today;
            request.TimeMax = DateTime.Now.AddYears(1);
            request.SingleEvents = true;
            request.ShowDeleted = true;
            return request.Execute().Items.ToList();
        }

        /// <summary>
        /// Returns the first page, at most 500 events, starting from startDate or from today. No
        /// upper time bound is set, recurring events are expanded into instances, and results are
        /// ordered by start time.
        /// </summary>
        private static IEnumerable<Event> Events(CalendarService service, string googleCalendarId,
            DateTime? startDate = null)
        {
            var request = service.Events.List(googleCalendarId);
            request.MaxResults = 500;
            request.TimeMin = startDate ?? DateTime.Today;
            request.SingleEvents = true;
            request.OrderBy = EventsResource.ListRequest.OrderByEnum.StartTime;
            return request.Execute().Items;
        }

        /// <summary>
        /// Pushes this record to Google as a new event, using the same calendar resolution as
        /// GetGoogleAppts, and returns the created event converted by ExportedGoogleList. A
        /// credential without an access token is also treated as a time-out.
        /// </summary>
        public List<PushPull> SendAppt2Google()
        {
            try
            {
                CalendarService service = GetCalendarService();
                UserCredential cred = UserCredential;
                if (cred == null || service == null || cred.Token.AccessToken == null)
                {
                    // This time-out record is built from a fresh PushPullArgs rather than from the
                    // ppa field.
                    PushPull pp = new PushPull(new PushPullArgs(), pCi) { title = "*ERROR: Authorization timed out." };
                    List<PushPull> pp1 = new List<PushPull>() { pp };
                    return pp1;
                }

                if (googleCalendarId == WhichCalendar || googleCalendarId == String.Empty)
                {
                    var calendarItems = service.CalendarList.List().Execute().Items;
                    var items = new List<PushPull>();
                    var preferredCalendar = calendarItems.Where(c => c.Id.Equals(PreferredGoogleCalendar)).SingleOrDefault();

                    if (preferredCalendar == null)
                    {
                        ExternalCalendarSelect ecs = new ExternalCalendarSelect(calendarItems);
                        ecs.ShowDialog();
                        switch (ecs.DialogResult)
                        {
                            case DialogResult.Cancel:
                                CancelDialogSelect = true;
                                return items;
                            case DialogResult.OK:
                                googleCalendarId = ecs.returnValue;
                                PreferredGoogleCalendar = googleCalendarId;
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        googleCalendarId = PreferredGoogleCalendar;
                    }
                }

                // Start and End are set as DateTime values, so the event is timed, not all-day.
                // The colour id is the nearest Google event colour to apptcolor, or to
                // groupApptColor for a group appointment with no colour of its own.
                var newEvent = new Event()
                {
                    Summary = title,
                    Location = location,
                    Description = description,
                    Start = new EventDateTime()
                    {
                        DateTime = startdate
                    },
                    End = new EventDateTime()
                    {
                        DateTime = enddate
                    },
                    ColorId = ConvertToGoogleColor(service, apptcolor, groupApptColor)
                };

                // Insert returns the created event with its server-assigned Id, which
                // ExportedGoogleList copies into eventId.
                IList<Event> ev = new[] { service.Events.Insert(newEvent, googleCalendarId).Execute() };

                return ExportedGoogleList(ev);
            }
            catch (HttpRequestException)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("There is no internet connection");
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine);
                sb.Append("An internet connection is required in order to ");
                sb.Append("push/pull appointments in Belritec Scheduler.");

                var ppNew = new PushPull(ppa, pCi) { title = "*ERROR: " + sb.ToString() };
                List<PushPull> pp1 = new List<PushPull>() { ppNew };

                return pp1;
            }
            catch (Exception ex)
            {
                var ppNew = new PushPull(ppa, pCi) { title = "*ERROR: " + ex.Message + " " + ex.InnerException?.ToString() };
                List<PushPull> pp1 = new List<PushPull>() { ppNew };
                return pp1;
            }
        }

        /// <summary>
        /// Maps each event to a PushPull. All-day events carry only Start.Date and End.Date, and
        /// Google's end date is exclusive, so one second is subtracted. An all-day event whose end
        /// date is the next day therefore ends at 23:59:59 on its own day.
        /// </summary>
        private List<PushPull> ImportedGoogleList(IEnumerable<Event> events, ColorsResource colorsResource)
        {
            List<PushPull> items = new List<PushPull>();

            if (events != null)
            {
                items.AddRange(events.Select(ce => new PushPull(ppa, pCi)
                {
                    title = ce.Summary,
                    location = ce.Location,
                    startdate = (ce.Start.Date == null)
                        ? ce.Start.DateTime.Value : Convert.ToDateTime(ce.Start.Date),
                    enddate = (ce.End.Date == null)
                        ? ce.End.DateTime.Value : Convert.ToDateTime(ce.End.Date).AddSeconds(-1),
                    description = ce.Description,
                    apptcolor = (ce.ColorId != null) ? FindGoogleEventColor(ce.ColorId) : default(Color),
                    googlecolorid = ce.ColorId,
                    apptcolorid = -1,
                    eventId = ce.Id,
                    eventApp = Convert.ToString((int)Source.Google),
                    recurEventId = ce.RecurringEventId,
                    PreferredGoogleCalendar = googleCalendarId
                })
                );
            }
            return items;
        }

        /// <summary>
        /// Resolves a colour id through the shared GoogleColor helper without calling the API.
        /// </summary>
        private Color FindGoogleEventColor(string colorid)
        {
            gc.SetReturnColor(colorid);
            return gc.GetReturnColor();
        }

        /// <summary>
        /// Fetches the colour palette from the API and returns the background of the calendar
        /// colour whose key equals colorid with ordinal comparison. With no match, including a null
        /// colorid, it returns default(Color), whose IsEmpty is true. CalendarColorTable.FromHex
        /// parses the hex text.
        /// </summary>
        public Color FindGoogleCalendarColor(ColorsResource colorsResource, string colorid)
        {
            Color returnColor = default(Color);
            // Google Colors
            var colors = colorsResource.Get().Execute();
            foreach (var colorGrp in colors.Calendar)
            {
                if (string.Equals(colorid, colorGrp.Key, StringComparison.Ordinal))
                {
                    returnColor = CalendarColorTable.FromHex(colorGrp.Value.Background);
                }
            }
            return returnColor;
        }

        /// <summary>
        /// Works like FindGoogleCalendarColor but searches the event palette, which the library
        /// exposes as Event__. IsApptChangedInGoogle calls it once for every changed pair, so each
        /// call makes another API request.
        /// </summary>
        public Color FindGoogleEventColor(ColorsResource colorsResource, string colorid)
        {
            Color returnColor = default(Color);
            // Google Colors
            var colors = colorsResource.Get().Execute();
            foreach (var colorGrp in colors.Event__)
            {
                if (string.Equals(colorid, colorGrp.Key, StringComparison.Ordinal))
                {
                    returnColor = CalendarColorTable.FromHex(colorGrp.Value.Background);
                }
            }
            return returnColor;
        }

        /// <summary>
        /// Maps created events back to records. It reads Start.DateTime.Value directly, and the
        /// events inserted by SendAppt2Google are always timed, so that value is present for them.
        /// </summary>
        private List<PushPull> ExportedGoogleList(IList<Event> ce)
        {
            List<PushPull> items = new List<PushPull>();

            if (ce != null)
            {
                items.AddRange(ce.Select(ces => new PushPull(ppa, pCi)
                {
                    title = ces.Summary,
                    location = ces.Location,
                    description = ces.Description,
                    startdate = ces.Start.DateTime.Value,
                    enddate = ces.End.DateTime.Value,
                    eventId = ces.Id,
                    eventApp = Convert.ToString((int)Source.Google),
                    googlecolorid = ces.ColorId,
                    PreferredGoogleCalendar = googleCalendarId
                })
                )
                ;
            }
            return items;
        }

        /// <summary>
        /// Replaces the Google event whose id is the trimmed ci.EventId in PreferredGoogleCalendar
        /// with a body built from ci. Imported items get a subject rebuilt from this record's name
        /// fields; other items use this record's title. The colour comes from this record's
        /// apptcolor and groupguid, not from ci. Any exception, including one caused by a null
        /// service, returns false.
        /// </summary>
        public bool UpdateGoogleAppt(CalendarItem ci)
        {
            try
            {
                var service = GetCalendarService();

                var newEvent = new Event()
                {
                    Summary = ci.imported ? AllNames(firstName, lastName, companyName) : title,
                    Location = ci.street,
                    Description = ci.comment,
                    Start = new EventDateTime()
                    {
                        DateTime = ci.StartDate
                    },
                    End = new EventDateTime()
                    {
                        DateTime = ci.EndDate
                    },
                    ColorId = ConvertToGoogleColor(service, apptcolor, groupApptColor)
                };

                // Update sends this whole Event object as the event's new content.
                var ret = service.Events.Update(newEvent, PreferredGoogleCalendar, ci.EventId.Trim()).Execute();

                if (ret != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Finds the event by scanning what Events returns, so only an event among the first 500
        /// from today onward can be deleted. eventid is trimmed before comparison. Unlike most
        /// Google methods here, this one throws when authorization fails.
        /// </summary>
        public void DeleteGoogleAppt(string eventid)
        {
            var service = GetCalendarService();
            if (service == null)
                throw new InvalidOperationException("Authorization timed out.");
            var events = Events(service, PreferredGoogleCalendar).ToList();
            foreach (var googleEvent in events)
            {
                if (googleEvent.Id == eventid.Trim())
                {
                    service.Events.Delete(PreferredGoogleCalendar, googleEvent.Id).Execute();
                }
            }
        }

        /// <summary>
        /// Joins stored appointments to current Google events on the trimmed EventId, keeps the
        /// pairs that IsEqual reports as different, and returns records holding Google's
        /// description, location, times and colour. A stored item with no matching event is dropped
        /// by the inner join.
        /// </summary>
        public List<PushPull> IsApptChangedInGoogle(List<CalendarItem> appts)
        {
            CalendarService service = GetCalendarService();
            List<PushPull> modifiedAppts = new List<PushPull>();
            if (service == null)
                return new List<PushPull>() { new PushPull(ppa, pCi) { title = "*ERROR: Authorization timed out." } };
            var events = Events(service, PreferredGoogleCalendar).ToList();

            modifiedAppts = appts.Join(events,
                                       a => a.EventId.Trim(),
                                       g => g.Id,
                                       (a, g) => new { a, g })
                                       .Select(items => new { items, subjLine = GetGoogleSummary(items.g.Summary, items.a) })
                                       .Where(a => IsEqual(subjLine: a.subjLine, appt: a.items.a, googleAppt: a.items.g, service: service))
                                       .Select(a => new PushPull(ppa, pCi)
                                       {
                                           firstName = (a.items.a.imported ? a.items.a.firstName : a.subjLine.Fname),
                                           lastName = (a.items.a.imported ? a.items.a.lastName : a.subjLine.Lname),
                                           companyName = a.subjLine.Cname,
                                           description = a.items.g.Description,
                                           location = a.items.g.Location,
                                           startdate = a.items.g.Start.Date == null ? a.items.g.Start.DateTime.Value : Convert.ToDateTime(a.items.g.Start.Date),
                                           enddate = a.items.g.End.Date == null ? a.items.g.End.DateTime.Value : Convert.ToDateTime(a.items.g.End.Date).AddSeconds(-1),
                                           eventId = a.items.a.EventId,
                                           eventApp = a.items.a.EventApp,
                                           apptcolor = FindGoogleEventColor(service.Colors, a.items.g.ColorId),
                                           apptcolorid = -1,
                                           googlecolorid = a.items.g.ColorId,
                                           groupguid = a.items.a.groupGUID
                                       })
                                       .ToList();
            return modifiedAppts;
        }

        /// <summary>
        /// Reports stored appointments whose event id no longer appears among Google events. The
        /// query starts at the earlier of today and the earliest stored start date. For example, an
        /// item that started two days ago at 14:00 moves the start back to midnight of that day.
        /// </summary>
        public List<PushPull> IsApptDeletedInGoogle(List<CalendarItem> appts)
        {
            var earliestDate = DateTime.Today;

            foreach (var item in appts)
            {
                if (item.StartDate < earliestDate)
                {
                    // The comparison uses the full start time, but only the date part is stored,
                    // so the query begins at midnight.
                    earliestDate = item.StartDate.Date;
                }
            }

            CalendarService service = GetCalendarService();
            List<PushPull> deletedAppts = new List<PushPull>();
            if (service == null)
                return new List<PushPull>() { new PushPull(ppa, pCi) { title = "*ERROR: Authorization timed out." } };
            var gevents = Events(service, PreferredGoogleCalendar, earliestDate).ToList();

            // Only the ids matter here, so the lightweight constructor is used.
            var googleIds = gevents
              .Select(d => new PushPull { eventId = d.Id })
              .ToList(); // List of Google event ids

            var calendarIds = appts
            .Select(a => new PushPull()
            {
                eventId = a.EventId.Trim(),
                recordNumber = a.recordNumber
            })
            .ToList(); // List of calendar event ids paired with recordNumber

            // Except keeps the calendar entries that DeletedApptsComparer finds absent from the
            // Google list. It also drops entries that the same comparer judges duplicates within
            // calendarIds.
            var diff = calendarIds.Except(googleIds, new DeletedApptsComparer()).ToList();

            // Each result carries only deleted set to true and the record number of the missing
            // appointment.
            deletedAppts
                .AddRange(
                    diff.Select(del => new PushPull(ppa, pCi)
                    {
                        deleted = true,
                        recordNumber = del.recordNumber
                    }).ToList()
                    );

            return deletedAppts;
        }

        /// <summary>
        /// Splits a Google summary into name parts. A summary equal to the names built from the
        /// stored appointment, or a null summary, gives back the stored first, last and company
        /// names. Any other summary becomes the company name with empty first and last names. With
        /// FL order and stored Ann and Lee, "Ann Lee" keeps the stored names, while "Ann Lee Jr"
        /// becomes the company. OSubject is left unset, and the Google comparison never reads it.
        /// </summary>
        private SubjectLine GetGoogleSummary(string summary, CalendarItem appt)
        {
            // check for company name
            SubjectLine ret = new SubjectLine();
            var allNames = AllNames(appt.firstName, appt.lastName, appt.companyName);
            if (summary != null && !string.Equals(allNames, summary, StringComparison.Ordinal))
            {
                ret.Cname = summary;
                ret.Fname = string.Empty;
                ret.Lname = string.Empty;
            }
            else
            {
                ret.Fname = appt.firstName;
                ret.Lname = appt.lastName;
                ret.Cname = appt.companyName;
            }

            return ret;
        }

        /// <summary>
        /// Picks the Google event colour id nearest to the appointment colour by Euclidean RGB
        /// distance. It returns null when there is no own colour and no group (the groupguid
        /// field). A group appointment with no own colour is matched against groupColor instead.
        /// For target (255,0,0), a palette entry (200,20,20) is about 61.8 away.
        /// </summary>
        private string ConvertToGoogleColor(CalendarService service, Color apptColor, Color groupColor)
        {
            string colorId = default(string);
            Color targetColor = apptColor;
            string colorFound = null;
            // The largest possible RGB distance, black against white, is about 441.7, so a
            // starting threshold of 500 ensures the first palette entry becomes a candidate.
            double threshold = 500.0;

            if (apptColor.IsEmpty && String.IsNullOrEmpty(groupguid))
                return colorId;
            else if (!String.IsNullOrEmpty(groupguid) && apptColor.IsEmpty)
                targetColor = groupColor;

            // The palette is fetched from the API twice: once as parsed colours for the distance
            // loop, and once as key and definition pairs to map the winner back to its id.
            var gcolors = service.Colors.Get().Execute().Event__.Select(c => CalendarColorTable.FromHex(c.Value.Background)).ToList();

            var gVal = service.Colors.Get().Execute().Event__.Select(item => new KeyValuePair<string, ColorDefinition>(item.Key, item.Value)).ToList();

            foreach (var clr in gcolors)
            {
                var aSq = Math.Pow(clr.R - targetColor.R, 2);
                var bSq = Math.Pow(clr.G - targetColor.G, 2);
                var cSq = Math.Pow(clr.B - targetColor.B, 2);

                //Using formula distance = cSquareRoot((a - x) ^ 2 + (b - y) ^ 2 + (c - z) ^ 2)
                var distance = Math.Sqrt(aSq + bSq + cSq);

                // The strict less-than keeps the earlier palette entry when two entries are
                // equally near.
                if (distance < threshold)
                {
                    threshold = distance;
                    colorFound = CalendarColorTable.ToHex(clr);
                }
            }

            // The hex text is mapped back to a key by exact, case-sensitive string comparison.
            // This matches only when ToHex yields exactly the palette's Background text.
            foreach (var item in gVal)
            {
                if (colorFound.Equals(item.Value.Background))
                {
                    return item.Key;
                }
            }

            return colorId;
        }
        #endregion GOOGLE

        #region OUTLOOK
        /// <summary>
        /// The default Outlook calendar folder opened by a constructor. It is null when the product
        /// is not Outlook or when opening failed.
        /// </summary>
        private readonly Folder OpenOutlook;
        private PushPullArgs ppa1;

        /// <summary>
        /// Pulls Outlook appointments lying wholly between startdate and enddate that carry no
        /// scheduler id property. Any exception becomes a single error record.
        /// </summary>
        public List<PushPull> GetOutlookAppts()
        {
            try
            {
                return ImportedOutlookList(GetAppointmentsInRange(OpenOutlook, startdate, enddate));
            }
            catch (System.Exception ex)
            {
                PushPull pp = new PushPull(ppa, pCi) { title = "*ERROR: " + ex.Message };
                List<PushPull> pp1 = new List<PushPull>() { pp };
                return pp1;
            }
        }

        /// <summary>
        /// Tags an existing Outlook appointment with a new scheduler id and writes that id and the
        /// Outlook source code into ci. The id joins the first two digits of the current year,
        /// taxyear and the record number. In a year starting "20", taxyear "23" and record 57 give
        /// "202357".
        /// </summary>
        public string AssignOutlookId(CalendarItem ci, string taxyear)
        {
            string outlookId = string.Format("{0}{1}{2}", DateTime.Now.Year.ToString().Substring(0, 2), taxyear, ci.recordNumber);

            Microsoft.Office.Interop.Outlook.AppointmentItem cal;

            // Takes the first untagged appointment from now to one year ahead whose Start equals
            // ci.StartDate exactly. If the range is empty, Cast receives null and throws; if no
            // item matches, cal is null and the next statement throws.
            cal = GetAppointmentsInRange(OpenOutlook, DateTime.Now, DateTime.Now.AddYears(1))
                        .Cast<AppointmentItem>()
                        .Where(o => ci.StartDate == o.Start)
                        .Where(o => o.UserProperties.Find(apptId, Type.Missing) == null)
                        .FirstOrDefault();

            // An assignment expression yields the assigned value. This one statement creates the
            // property, sets it, and copies the id into ci.EventId.
            ci.EventId = (string)(cal.UserProperties.Add(apptId, OlUserPropertyType.olText, Type.Missing, Type.Missing).Value = outlookId);

            ci.EventApp = Convert.ToString((int)Source.Outlook);

            cal.Save();
            // Closing with olDiscard after Save keeps the saved changes.
            cal.Close(OlInspectorClose.olDiscard);
            return ci.EventId;
        }

        /// <summary>
        /// Removes the scheduler id property from every appointment whose id equals the trimmed
        /// item.EventId, leaving those appointments untagged. It returns false only when the
        /// filtered lookup finds nothing or fails.
        /// </summary>
        public bool RemoveOutlookID(CalendarItem item)
        {
            var appts = GetAppointmentsByID(OpenOutlook, apptId, item.EventId.Trim());

            if (appts == null)
            {
                return false;
            }

            var apptItems = appts.Cast<AppointmentItem>().ToList();

            foreach (AppointmentItem cal in apptItems)
            {
                if (Equals(item.EventId.Trim(), cal.UserProperties.Find(apptId, Type.Missing).Value))
                {
                    cal.UserProperties.Find(apptId, Type.Missing).Delete();
                    cal.Save();
                }
            }
            return true;
        }

        /// <summary>
        /// Rewrites the subject, body, location and times of each appointment carrying ci's id,
        /// then saves it. The colour category uses this record's apptcolor and groupApptColor
        /// together with ci's group id. It returns false only when no tagged appointment is found.
        /// </summary>
        public bool UpdateOutlookAppt(CalendarItem ci)
        {
            var appts = GetAppointmentsByID(OpenOutlook, apptId, ci.EventId.Trim());

            if (appts == null)
            {
                return false;
            }

            var apptItems = appts.Cast<AppointmentItem>().ToList();

            foreach (AppointmentItem cal in apptItems)
            {
                if (Equals(ci.EventId.Trim(), cal.UserProperties.Find(apptId, Type.Missing).Value))
                {
                    cal.Subject = ci.AllNames;
                    cal.Body = ci.comment;
                    cal.Location = ci.street;
                    cal.Start = ci.StartDate;
                    cal.End = ci.EndDate;
                    // Recurring items keep their existing categories; only non-recurring
                    // appointments get a new colour category.
                    if (cal.RecurrenceState == OlRecurrenceState.olApptNotRecurring)
                    {
                        cal.Categories = ConvertOutlookColor(cal, apptcolor, groupApptColor, ci.groupGUID);
                    }
                    cal.Save();
                }
            }
            return true;
        }

        /// <summary>
        /// Deletes appointments tagged with eventid inside the given window, which defaults to
        /// today through one year ahead. Matches are collected first and deleted afterwards, so the
        /// Items collection is not changed while the foreach runs over it.
        /// </summary>
        public void DeleteOutlookAppt(string eventid, DateTime? settingsStartDate = null, DateTime? settingsEndDate = null)
        {
            var todeleteAppt = new List<AppointmentItem>();
            var rangeAppts = GetAppointmentsInRange(OpenOutlook, (settingsStartDate == null) ? DateTime.Today : Convert.ToDateTime(settingsStartDate), (settingsEndDate == null) ? DateTime.Today.AddYears(1) : Convert.ToDateTime(settingsEndDate));

            foreach (AppointmentItem b in rangeAppts)
            {
                if (b.UserProperties.Find(apptId, Type.Missing) != null
                    && Equals(eventid.Trim(), b.UserProperties.Find(apptId, Type.Missing).Value))
                {

                    todeleteAppt.Add(b);
                }
            }

            todeleteAppt.ForEach(x => { if (x.UserProperties.Find(apptId, Type.Missing).Value == eventid.Trim()) { x.Delete(); } });
        }

        /// <summary>
        /// Creates a new Outlook appointment from this record, names it, colours it and tags it,
        /// then saves and sends it. It returns the item converted by ExportedOutlookList, and any
        /// exception becomes one error record built from fresh PushPullArgs. It starts its own
        /// Application object rather than using OpenOutlook.
        /// </summary>
        public List<PushPull> SendAppt2Outlook(CalendarItem ci, string taxyear)
        {
            try
            {
                var appCls = Type.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046"));
                var app = (AppointmentItem)((Microsoft.Office.Interop.Outlook.Application)Activator.CreateInstance(appCls)).CreateItem(OlItemType.olAppointmentItem);

                ApptSubject(ci, app);
                // An empty description is stored as a null body. ExportedOutlookList turns a null
                // body back into an empty string.
                app.Body = (this.description == string.Empty) ? null : this.description;
                app.Location = this.location;
                app.Start = this.startdate;
                app.End = this.enddate;
                app.Categories = ConvertOutlookColor(app, apptcolor, groupApptColor, ci.groupGUID);

                // Uses the same id formula as AssignOutlookId: century digits, then taxyear, then
                // record number.
                string strId = string.Format("{0}{1}{2}", DateTime.Now.Year.ToString().Substring(0, 2), taxyear, ci.recordNumber);

                // Passing true for AddToFolderFields also adds the property to the folder's
                // fields. The filters in GetAppointmentsByID refer to this field by name.
                app.UserProperties.Add(apptId, OlUserPropertyType.olText, true, Type.Missing).Value = strId;
                app.Save();
                app.Send();
                app.Close(OlInspectorClose.olDiscard);

                return ExportedOutlookList(app);
            }
            catch (System.Exception e)
            {
                var ppNew = new PushPull(new PushPullArgs(), pCi) { title = "*ERROR: " + e.Message };
                List<PushPull> pp1 = new List<PushPull>() { ppNew };
                return pp1;
            }
        }

        /// <summary>
        /// Stores the trimmed first, last and company names as user properties and builds the
        /// subject from them. Appointments of type "I" get an empty company. Imported items use
        /// this record's companyName as the subject. Otherwise FL gives "Ann Lee Acme" and LF gives
        /// "Lee, Ann Acme", while any other nameOrder leaves the subject unset.
        /// </summary>
        private void ApptSubject(CalendarItem ci, _AppointmentItem appt)
        {
            char[] trimChars = new char[] { ' ' };
            // The chained assignment returns the trimmed value, so each local holds exactly what
            // was stored in the property.
            string first = appt.UserProperties.Add(apptFirstName, OlUserPropertyType.olText, true, Type.Missing).Value = ci.firstName.Trim(trimChars);
            string last = appt.UserProperties.Add(apptLastName, OlUserPropertyType.olText, true, Type.Missing).Value = ci.lastName.Trim(trimChars);
            string company = appt.UserProperties.Add(apptCompanyName, OlUserPropertyType.olText, true, Type.Missing).Value = ci.apptType == "I" ? string.Empty : ci.companyName.Trim(trimChars);

            if (ci.imported)
            {
                appt.Subject = this.companyName;
            }
            else
            {
                switch (nameOrder)
                {
                    case (int)SchedulerDB.NameOrder.FL:
                        if (ci.apptType == "I")
                            appt.Subject = string.Format("{0} {1}", first, last).Trim(trimChars);
                        else
                            appt.Subject = string.Format("{0} {1} {2}", first, last, company).Trim(trimChars);
                        break;
                    case (int)SchedulerDB.NameOrder.LF:
                        if (ci.apptType == "I")
                            appt.Subject = string.Format("{1}, {0}", first, last).Trim(trimChars);
                        else
                            appt.Subject = string.Format("{1}, {0} {2}", first, last, company).Trim(trimChars);
                        break;
                }
            }
        }

        /// <summary>
        /// Converts a saved appointment into one record. enddate is Start plus Duration minutes, so
        /// a 9:00 start with Duration 90 gives 10:30. starttime is a four-digit HHmm string such as
        /// "0900". The event id is read back from the property written before saving.
        /// </summary>
        private List<PushPull> ExportedOutlookList(AppointmentItem appt)
        {
            List<PushPull> items = new List<PushPull>();

            if (appt != null)
            {
                items.Add(new PushPull(ppa, pCi)
                {
                    title = appt.Subject,
                    location = (appt.Location == null) ? "" : appt.Location,
                    starttime = appt.Start.Hour.ToString("00") + appt.Start.Minute.ToString("00"),
                    startdate = appt.Start,
                    enddate = appt.Start.AddMinutes(appt.Duration),
                    description = (appt.Body == null) ? string.Empty : appt.Body,
                    eventId = appt.UserProperties.Find(apptId, true).Value,
                    eventApp = Convert.ToString((int)Source.Outlook)
                });
                appt.Close(OlInspectorClose.olDiscard);
            }
            return items;
        }

        /// <summary>
        /// Converts only appointments without a scheduler id, skipping those tagged from here. The
        /// outer loop runs once, because rangeAppts is cleared after the single pass. A null range
        /// gives an empty list.
        /// </summary>
        private List<PushPull> ImportedOutlookList(Items rangeAppts)
        {
            List<PushPull> items = new List<PushPull>();

            if (rangeAppts != null)
            {
                while (rangeAppts != null)
                {
                    foreach (_AppointmentItem app in rangeAppts)
                    {
                        if (app.UserProperties.Find(apptId, Type.Missing) == null)
                        {
                            PushPull pp1 = new PushPull(ppa, pCi)
                            {
                                title = app.Subject,
                                location = (app.Location == null) ? "" : app.Location,
                                starttime = app.Start.Hour.ToString("00") +
                                            app.Start.Minute.ToString("00"),
                                startdate = app.Start,
                                enddate = app.AllDayEvent ? app.End.AddSeconds(-1) : app.Start.AddMinutes(app.Duration),
                                description = app.Body,
                                apptcolor = Color.Empty,
                                apptcolorid = FindOutlookEventColor(app),
                                eventApp = Convert.ToString((int)Source.Outlook)
                            };

                            items.Add(pp1);
                            // Only the items that were converted are closed.
                            app.Close(OlInspectorClose.olDiscard);
                        }
                    }
                    rangeAppts = null;
                }
            }
            return items;
        }

        /// <summary>
        /// Returns String.Empty when the item has no scheduler id property, and null otherwise.
        /// </summary>
        private string GetEventId(_AppointmentItem appt)
        {
            string ret = null;
            if (appt.UserProperties.Find(apptId, Type.Missing) == null || appt.UserProperties == null)
            {
                ret = String.Empty;
            }
            return ret;
        }

        /// <summary>
        /// Returns the OlCategoryColor value, as an int, of the session category named by the first
        /// entry in the item's comma-separated Categories. "Blue, Work" looks up "Blue". It returns
        /// -1 when there are no categories or no name matches.
        /// </summary>
        public int FindOutlookEventColor(_AppointmentItem app)
        {
            int index = -1;
            if (app.Categories != null)
            {
                foreach (Category c in app.Session.Categories)
                {
                    if (app.Categories.Split(',')[0].Trim() == c.Name)
                    {
                        index = (int)c.Color;
                    }
                }
            }
            return index;
        }

        /// <summary>
        /// Maps a scheduler colour to the name of an Outlook category, using rows from the colours
        /// file. A group appointment with no own colour takes the row nearest to groupColor by RGB
        /// distance. Other appointments take the first row whose image colour Name equals
        /// apptcolor's Name; for a non-named colour that Name is an ARGB hex string. Index 0 means
        /// no row was chosen and yields an empty string.
        /// </summary>
        public string ConvertOutlookColor(_AppointmentItem app, Color apptcolor, Color groupColor, string groupguid)
        {
            string htmlColor = "";
            int index = 0;
            double threshold = 500;
            Categories sessionCats;

            // For group appts.
            if (!String.IsNullOrEmpty(groupguid) && apptcolor.IsEmpty)
            {
                foreach (SchedulerColors rdRow in new FileHelperEngine(typeof(SchedulerColors)).ReadFile(colorsFile.FullName))
                {
                    var aSq = Math.Pow(rdRow.imageRgb.R - groupColor.R, 2);
                    var bSq = Math.Pow(rdRow.imageRgb.G - groupColor.G, 2);
                    var cSq = Math.Pow(rdRow.imageRgb.B - groupColor.B, 2);

                    //Using formula distance = cSquareRoot((a - x) ^ 2 + (b - y) ^ 2 + (c - z) ^ 2)
                    var distance = Math.Sqrt(aSq + bSq + cSq);

                    if (distance < threshold)
                    {
                        Console.Write(rdRow.imageRgb);
                        threshold = distance;
                        // In the group branch the hex text of the nearest colour becomes the new
                        // category's name. The other branch uses the row's appointmentColor text
                        // instead.
                        htmlColor = CalendarColorTable.ToHex(rdRow.imageRgb);
                        index = rdRow.imageIndex;
                    }
                }
            }
            else
            {
                foreach (SchedulerColors rdRow in new FileHelperEngine(typeof(SchedulerColors)).ReadFile(colorsFile.FullName))
                {
                    if (rdRow.imageRgb.Name == apptcolor.Name)
                    {
                        htmlColor = rdRow.appointmentColor;
                        index = rdRow.imageIndex;
                        break;
                    }
                }
            }

            if (index == 0)
                return string.Empty;


            // An existing session category with the same colour index is reused by name. A new
            // category is added only when none has that colour.
            sessionCats = app.Session.Categories;
            foreach (Category c in sessionCats)
            {
                if ((int)c.Color == index)

                    return c.Name;

            }

            return sessionCats.Add(htmlColor, index).Name;
        }

        /// <summary>
        /// Restricts the folder to items whose scheduler id compares greater than '0' as text, with
        /// recurrences included. It returns null when nothing matches.
        /// </summary>
        private Items GetAppointmentsWithID(Folder folder, string apptId)
        {
            Items items = folder.Items;
            items.IncludeRecurrences = true;
            string saveFilter = "[" + apptId + "] > '0'";
            Items restrictItems = items.Restrict(saveFilter);

            return (restrictItems.Count > 0) ? restrictItems : null;
        }

        /// <summary>
        /// Single quotes in the id are doubled inside the quoted filter value, so "ab'c" becomes
        /// "ab''c". A null id becomes an empty string. Any failure, including a null folder,
        /// returns null, which callers treat as no match.
        /// </summary>
        private Items GetAppointmentsByID(Folder folder, string apptId, string eventId)
        {
            try
            {
                Items items = folder.Items;
                items.IncludeRecurrences = true;
                string saveFilter = "[" + apptId + "] = '" + (eventId ?? string.Empty).Replace("'", "''") + "'";
                Items restrictItems = items.Restrict(saveFilter);

                return (restrictItems.Count > 0) ? restrictItems : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps items that start at or after startTime and end at or before endTime, so an
        /// appointment crossing either edge is left out. Dates are written with the current
        /// culture's short "g" pattern, which drops seconds. It returns null when nothing matches.
        /// </summary>
        private Items GetAppointmentsInRange(Folder folder, DateTime startTime, DateTime endTime, string apptId = "", string eventId = "")
        {
            string filter = String.Format("[Start] >= '{0:g}' AND [End] <= '{1:g}'", startTime, endTime);
            Items items = folder.Items;
            items.IncludeRecurrences = true;
            items.Sort("[Start]", Type.Missing);
            Items restrictItems = items.Restrict(filter);

            // With an id given, the result is narrowed to the first appointment in the range that
            // carries that id.
            if (apptId != "")
            {
                filter = "[" + apptId + "] = '" + (eventId ?? string.Empty).Replace("'", "''") + "'";
                var appt = (AppointmentItem)restrictItems.Find(filter);
                if (appt != null)
                    restrictItems = new Microsoft.Office.Interop.Outlook.Items().Add(appt);
            }
            return (restrictItems.Count > 0) ? restrictItems : null;
        }

        /// <summary>
        /// Reports stored appointments whose id is missing from tagged Outlook appointments between
        /// the earliest relevant start and one year ahead. If Outlook returns nothing in that
        /// range, every stored appointment is reported deleted.
        /// </summary>
        public List<PushPull> IsApptDeletedInOutlook(List<CalendarItem> appts)
        {
            var earliestDate = DateTime.Today;

            foreach (var item in appts)
            {
                if (item.StartDate < earliestDate)
                {
                    earliestDate = item.StartDate.Date;
                }
            }

            var deletedAppts = new List<PushPull>();
            var rangeItems = GetAppointmentsInRange(OpenOutlook, earliestDate, DateTime.Today.AddYears(1));

            var outlookAppts = (rangeItems == null ? Enumerable.Empty<AppointmentItem>() : rangeItems.Cast<AppointmentItem>())
              .Where(b => b.UserProperties.Find(apptId, Type.Missing) != null)
              .OrderBy(b => b.UserProperties.Find(apptId, Type.Missing).Value)
              .ToList(); // List of Outlook Appts

            var outlookIds = outlookAppts
              .Select(x => new PushPull() { eventId = x.UserProperties.Find(apptId, Type.Missing).Value })
              .ToList(); // List of Outlook event ids

            var calendarIds = appts
              .Select(x => new PushPull()
              {
                  eventId = x.EventId.Trim(),
                  recordNumber = x.recordNumber
              })
              .ToList(); // List of calendar event ids paired with recordNumber.

            // Except with DeletedApptsComparer leaves the stored entries that have no Outlook
            // counterpart, and it also removes duplicates as judged by that comparer.
            var diff = calendarIds.Except(outlookIds, new DeletedApptsComparer()).ToList();

            deletedAppts
                .AddRange(
                    diff.Select(del => new PushPull(ppa, pCi)
                                {
                                    deleted = true,
                                    recordNumber = del.recordNumber
                                }).ToList()
                        )
                        ;

            return deletedAppts;
        }

        /// <summary>
        /// Compares stored appointments against tagged Outlook appointments from today to one year
        /// ahead, joined by id. For each pair that IsEqual flags, it returns Outlook's subject as
        /// companyName with empty first and last names, along with Outlook's body, location and
        /// times.
        /// </summary>
        public List<PushPull> IsApptChangedInOutlook(List<CalendarItem> appt)
        {
            var rangeAppts = GetAppointmentsInRange(OpenOutlook, DateTime.Today, DateTime.Today.AddYears(1));
            var pp = new List<PushPull>();
            List<AppointmentItem> outlookAppts = (rangeAppts == null ? Enumerable.Empty<AppointmentItem>() : rangeAppts.Cast<AppointmentItem>()).Where(x => x.UserProperties.Find(apptId, Type.Missing) != null).ToList();

            pp = appt.Join(outlookAppts,
                                       a => a.EventId.Trim(),
                                       o => o.UserProperties.Find(apptId, Type.Missing).Value,
                                       (a, o) => new { a, o })
                                       .Select(items => new { items, subjLine = GetOutlookSubject(items.o) })
                                       .Where(a => a.subjLine != null)
                                       .Where(a => IsEqual(subjLine: a.subjLine, appt: a.items.a, outlookAppt: a.items.o))
                                       .Select(a => new PushPull(ppa, pCi)
                                       {
                                           firstName = string.Empty,
                                           lastName = string.Empty,
                                           companyName = a.items.o.Subject,
                                           description = a.items.o.Body,
                                           location = a.items.o.Location,
                                           startdate = a.items.o.Start,
                                           enddate = a.items.o.AllDayEvent ? a.items.o.End.AddSeconds(-1) : a.items.o.End,
                                           eventId = a.items.a.EventId,
                                           eventApp = a.items.a.EventApp,
                                           apptcolor = Color.Empty,
                                           apptcolorid = !string.IsNullOrEmpty(a.items.a.groupGUID) ? apptcolorid = 0 : FindOutlookEventColor(a.items.o),
                                           groupguid = a.items.a.groupGUID
                                       })
                                       .ToList()
                                       ;
            return pp;
        }

        /// <summary>
        /// Copies the name properties written by ApptSubject, turning null values into empty
        /// strings. It also stores the subject, with trailing whitespace removed, in OSubject for
        /// the full-subject comparison in IsEqual.
        /// </summary>
        private SubjectLine GetOutlookSubject(AppointmentItem o)
        {
            SubjectLine ret = new SubjectLine();
            ret.Fname = o.UserProperties.Find(apptFirstName, true).Value == null ? string.Empty : o.UserProperties.Find(apptFirstName, true).Value;
            ret.Lname = o.UserProperties.Find(apptLastName, true).Value == null ? string.Empty : o.UserProperties.Find(apptLastName, true).Value;
            ret.Cname = o.UserProperties.Find(apptCompanyName, true).Value == null ? string.Empty : o.UserProperties.Find(apptCompanyName, true).Value;
            ret.OSubject = o.Subject.TrimEnd() == null ? string.Empty : o.Subject.TrimEnd();
            return ret;
        }

        /// <summary>
        /// Returns the ARGB value that IsEqual compares with a stored colour. A group appointment
        /// whose stored colour is 0 returns 0 when the colours-file row nearest groupColor matches
        /// the row for the item's category; otherwise it returns the category row's ARGB. Other
        /// items return the ARGB of the row whose index equals their first category's colour, or 0
        /// when they have no category or no row matches.
        /// </summary>
        private int GetOutlookColorArgb(AppointmentItem app, int apptcolor, string groupguid, Color groupColor)
        {
            int nearestColorArgb = default(int);
            double threshold = 500.0;
            Color htmlColor = default(Color);
            int categoryColorArgb = default(int);

            if (!String.IsNullOrEmpty(groupguid) && apptcolor == 0)
            {
                // Previous exported appointments that were exported as list.
                foreach (SchedulerColors rdRow in new FileHelperEngine(typeof(SchedulerColors)).ReadFile(colorsFile.FullName))
                {
                    var aSq = Math.Pow(rdRow.imageRgb.R - groupColor.R, 2);
                    var bSq = Math.Pow(rdRow.imageRgb.G - groupColor.G, 2);
                    var cSq = Math.Pow(rdRow.imageRgb.B - groupColor.B, 2);

                    //Using formula distance = cSquareRoot((a - x) ^ 2 + (b - y) ^ 2 + (c - z) ^ 2)
                    var distance = Math.Sqrt(aSq + bSq + cSq);

                    if (distance < threshold)
                    {
                        threshold = distance;
                        htmlColor = rdRow.imageRgb;
                        nearestColorArgb = htmlColor.ToArgb();
                    }
                }

                foreach (SchedulerColors rdRow in new FileHelperEngine(typeof(SchedulerColors)).ReadFile(colorsFile.FullName))
                {
                    // FindOutlookEventColor is called again for every row; -1, meaning no
                    // category, never equals a row index.
                    if (rdRow.imageIndex == FindOutlookEventColor(app))
                    {
                        categoryColorArgb = rdRow.imageRgb.ToArgb();
                    }
                }
                if (nearestColorArgb == categoryColorArgb)
                {
                    return 0;
                }
            }
            else
            {
                if (app.Categories == null)
                {
                    return 0;
                }
                foreach (Category c in app.Session.Categories) // Current appointments are always exported as single.
                {
                    if (app.Categories.Split(',')[0].Trim() == c.Name)
                    {
                        foreach (SchedulerColors rdRow in new FileHelperEngine(typeof(SchedulerColors)).ReadFile(colorsFile.FullName))
                        {
                            if (rdRow.imageIndex == (int)c.Color)
                            {
                                htmlColor = rdRow.imageRgb;
                                return htmlColor.ToArgb();
                            }
                        }
                    }
                }
            }

            return categoryColorArgb;
        }
        #endregion OUTLOOK

        #region MISC

        /// <summary>
        /// Joins the names by nameOrder. If either part is null or empty, the two are concatenated
        /// without a separator, so "Ann" with no last name gives "Ann". FL gives "Ann Lee", and any
        /// other order gives "Lee, Ann".
        /// </summary>
        public string Name(string firstname, string lastname)
        {
            string fullname;
            if (String.IsNullOrEmpty(lastname) || String.IsNullOrEmpty(firstname))
            {
                fullname = firstname + lastname;
            }
            else
            {
                if (nameOrder == (int)SchedulerDB.NameOrder.FL)
                {
                    fullname = firstname + " " + lastname;
                }
                else
                {
                    fullname = lastname + ", " + firstname;
                }
            }
            return fullname;
        }

        /// <summary>
        /// Appends the company after a space and trims whitespace at both ends. An empty company
        /// leaves just the personal name, and empty names leave just the company: "", "", "Acme"
        /// gives "Acme".
        /// </summary>
        public string AllNames(string firstname, string lastname, string companyname = "")
        {
            var allNames = Name(firstname, lastname) + " " + companyname;
            allNames = allNames.Trim();
            return allNames;
        }
        #endregion

        #region GENERAL
        /// <summary>
        /// Despite its name, this returns true when a difference was found. The result starts true in
        /// every branch, and only the innermost test of a fully matching appointment can turn it
        /// false. "2" selects the Outlook comparison and "1" the Google one; any other EventApp
        /// leaves the result false. The caller keeps the pairs for which this returns true as
        /// changed appointments.
        /// </summary>
        public bool IsEqual(SubjectLine subjLine = null, CalendarItem appt = null, AppointmentItem outlookAppt = null, Event googleAppt = null, CalendarService service = null)
        {
            var changed = false;
            switch (appt.EventApp)
            {
                // In the Outlook branch, the listed type codes and non-imported items compare
                // location, the full AllNames subject against OSubject, the body with line breaks
                // removed, start, end and colour, in that nested order.
                case "2":
                    switch (appt.apptType)
                    {
                        case "C":
                        case "S":
                        case "P":
                        case "F":
                        case "T":
                        case "E":
                            changed = true;
                            // Each nested if must pass before the next field is looked at, so a
                            // single mismatch on location, subject, body, start or end leaves
                            // changed true. Only when all of them match does the colour comparison
                            // decide the result.
                            if (((appt.street == null) ? string.Empty : appt.street.Trim()) == ((outlookAppt.Location == null) ? string.Empty : outlookAppt.Location.Trim())
                                && AllNames(appt.firstName, appt.lastName, appt.companyName) == subjLine.OSubject)
                                if (((appt.comment == null) ? string.Empty : appt.comment.Trim()) == ((outlookAppt.Body != null) ? outlookAppt.Body.Replace(Environment.NewLine, string.Empty).Trim() : string.Empty)
                                    && appt.StartDate == outlookAppt.Start) // Start times need to match
                                    if (appt.EndDate == (outlookAppt.AllDayEvent ? outlookAppt.End.AddSeconds(-1) : outlookAppt.End)) // End times need to match
                                        changed = appt.appointmentColor.ToArgb() != GetOutlookColorArgb(outlookAppt, appt.appointmentColor.ToArgb(), appt.groupGUID, groupApptColor);
                            break;
                        default:
                            changed = true;
                            // Imported Outlook items compare body, start, end, colour and the
                            // stored company against subjLine.Cname, and location decides last. An
                            // empty comment and an empty or missing body count as equal.
                            if (appt.imported)
                            {
                                if (!((string.IsNullOrEmpty(appt.comment)) ? !string.IsNullOrEmpty(outlookAppt.Body?.Replace(Environment.NewLine, string.Empty).Trim()) : appt.comment.Trim() != outlookAppt.Body?.Replace(Environment.NewLine, string.Empty).Trim())
                                    && appt.StartDate == outlookAppt.Start) // Start times need to match
                                    if (appt.EndDate == (outlookAppt.AllDayEvent ? outlookAppt.End.AddSeconds(-1) : outlookAppt.End)) // End times need to match
                                        if ((appt.appointmentColor.ToArgb() == GetOutlookColorArgb(outlookAppt, appt.appointmentColor.ToArgb(), appt.groupGUID, groupApptColor))
                                            && appt.companyName.Trim() == subjLine.Cname)
                                            changed = ((appt.street == null) ? string.Empty : appt.street.Trim()) != ((outlookAppt.Location == null) ? string.Empty : outlookAppt.Location.Trim());
                            }
                            else
                            {
                                if (((appt.street == null) ? string.Empty : appt.street.Trim()) == ((outlookAppt.Location == null) ? string.Empty : outlookAppt.Location.Trim())
                                    && AllNames(appt.firstName, appt.lastName, appt.companyName) == subjLine.OSubject)
                                    if (((appt.comment == null) ? string.Empty : appt.comment.Trim()) == ((outlookAppt.Body != null) ? outlookAppt.Body.Replace(Environment.NewLine, string.Empty).Trim() : string.Empty)
                                        && appt.StartDate == outlookAppt.Start) // Start times need to match
                                        if (appt.EndDate == (outlookAppt.AllDayEvent ? outlookAppt.End.AddSeconds(-1) : outlookAppt.End)) // End times need to match
                                            changed = appt.appointmentColor.ToArgb() != GetOutlookColorArgb(outlookAppt, appt.appointmentColor.ToArgb(), appt.groupGUID, groupApptColor);
                            }
                            break;
                    }
                    break;
                // In the Google branch, values are compared with plain == and no trimming, so a
                // null comment differs from an empty description. All-day ends get the usual
                // one-second adjustment.
                case "1":
                    switch (appt.apptType)
                    {
                        case "C":
                        case "S":
                        case "P":
                        case "F":
                        case "T":
                        case "E":
                            changed = true;
                            if (appt.street == googleAppt.Location
                                && appt.firstName == subjLine.Fname
                                && appt.lastName == subjLine.Lname
                                && appt.companyName == subjLine.Cname
                                && appt.comment == googleAppt.Description)
                                if (appt.StartDate == ((googleAppt.Start.Date == null) ? googleAppt.Start.DateTime.Value : Convert.ToDateTime(googleAppt.Start.Date))) // Start times need to match
                                    if (appt.EndDate == ((googleAppt.End.Date == null) ? googleAppt.End.DateTime.Value : Convert.ToDateTime(googleAppt.End.Date).AddSeconds(-1))) // End times need to match
                                        changed = isColorChangedGoogle(appt.googlecolorid, googleAppt.ColorId);
                            break;
                        default:
                            changed = true;
                            // Imported Google items compare only company, description, start, end
                            // and colour; location is not checked for them.
                            if (appt.imported)
                            {
                                if (appt.companyName == subjLine.Cname
                                    && appt.comment == googleAppt.Description)
                                    if (appt.StartDate == ((googleAppt.Start.Date == null) ? googleAppt.Start.DateTime.Value : Convert.ToDateTime(googleAppt.Start.Date))) // Start times need to match
                                        if (appt.EndDate == ((googleAppt.End.Date == null) ? googleAppt.End.DateTime.Value : Convert.ToDateTime(googleAppt.End.Date).AddSeconds(-1))) // End times need to match
                                            changed = isColorChangedGoogle(appt.googlecolorid, googleAppt.ColorId);
                            }
                            else
                            {
                                if (appt.street == googleAppt.Location
                                && appt.firstName == subjLine.Fname
                                && appt.lastName == subjLine.Lname
                                && appt.comment == googleAppt.Description)
                                    if (appt.StartDate == ((googleAppt.Start.Date == null) ? googleAppt.Start.DateTime.Value : Convert.ToDateTime(googleAppt.Start.Date))) // Start times need to match
                                        if (appt.EndDate == ((googleAppt.End.Date == null) ? googleAppt.End.DateTime.Value : Convert.ToDateTime(googleAppt.End.Date).AddSeconds(-1))) // End times need to match
                                            changed = isColorChangedGoogle(appt.googlecolorid, googleAppt.ColorId);
                            }
                            break;
                    }
                    break;
            }
            return changed;
        }

        /// <summary>
        /// Reports a change only when the stored colour id is null, empty or whitespace and
        /// Google's id is not null. With stored "" and Google "5" it returns true; with stored "3"
        /// and Google "5" it returns false.
        /// </summary>
        private bool isColorChangedGoogle(string googlecolorid, string colorId)
        {
            if (String.IsNullOrWhiteSpace(googlecolorid))
            {
                googlecolorid = null;

                if (googlecolorid != colorId)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Evaluates the Outlook comparisons one by one into locals named test1 onward, where true
        /// means that field differs. It returns nothing and changes no field, although its
        /// GetOutlookColorArgb calls still read the colours file and the session's categories.
        /// </summary>
        private void TestOutlookEquality(SubjectLine subjLine, CalendarItem appt, AppointmentItem outlookAppt)
        {
            int cc = appt.appointmentColor.ToArgb();
            if (appt.imported)
            {
                var test1 = (string.IsNullOrEmpty(appt.comment)) ? !string.IsNullOrEmpty(outlookAppt.Body?.Replace(Environment.NewLine, string.Empty).Trim()) : appt.comment.Trim() != outlookAppt.Body?.Replace(Environment.NewLine, string.Empty).Trim();
                var test2 = appt.StartDate != outlookAppt.Start; // Start times need to match
                var test3 = appt.EndDate != (outlookAppt.AllDayEvent ? outlookAppt.End.AddSeconds(-1) : outlookAppt.End); // End times need to match
                var test4 = !(appt.appointmentColor.ToArgb() == GetOutlookColorArgb(outlookAppt, appt.appointmentColor.ToArgb(), appt.groupGUID, groupApptColor));
                var test5 = appt.companyName.Trim() != outlookAppt.Subject;
                var test6 = ((appt.street == null) ? string.Empty : appt.street.Trim()) != ((outlookAppt.Location == null) ? string.Empty : outlookAppt.Location.Trim());
            }
            else
            {
                var test1 = !(appt.appointmentColor.ToArgb() == GetOutlookColorArgb(outlookAppt, appt.appointmentColor.ToArgb(), appt.groupGUID, groupApptColor));
                var test2 = ((appt.street == null) ? string.Empty : appt.street.Trim()) != ((outlookAppt.Location == null) ? string.Empty : outlookAppt.Location.Trim());
                var test3 = appt.firstName.Trim() != subjLine.Fname.Trim();
                var test4 = appt.lastName.Trim() != subjLine.Lname.Trim();
                var test5 = appt.companyName.Trim() != subjLine.Cname.Trim();
                var test6 = appt.comment;
                var test7 = ((appt.comment == null) ? string.Empty : appt.comment.Trim()) != ((outlookAppt.Body != null) ? outlookAppt.Body.Replace(Environment.NewLine, string.Empty).Trim() : string.Empty);
                var test8 = appt.StartDate != outlookAppt.Start;
                var test9 = appt.EndDate != (outlookAppt.AllDayEvent ? outlookAppt.End.AddSeconds(-1) : outlookAppt.End);
            }
        }
        #endregion
    }
}
