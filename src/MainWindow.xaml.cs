/*
 * Runs the setup window. The constructor finds which host-application years are installed, asks
 * Engine for a route, and fills the welcome panel. Button handlers then run Service work on a
 * background task and switch between five stacked panels to show progress, the access form,
 * success or an error. Service holds the machine ID, product key and folders. It asks a primary
 * host and then a backup host for access, downloads the approved package and passes the bytes to
 * Engine.Install. A shared busy flag keeps operations from overlapping, and a log file under local
 * application data records each step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
namespace QuasaVel.Setup
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once for the chosen product; every handler uses it, and its Machine value also
        /// fills the read-only box and the clipboard copy.
        /// </summary>
        private readonly Service service;
        /// <summary>
        /// Set while a background operation runs and cleared in each handler's finally; handlers
        /// return early and OnClosing cancels while it is set, so only one Service call runs at a
        /// time.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Decides what Retry repeats: Install_Click clears it, and Uninstall_Click sets it after
        /// the user confirms.
        /// </summary>
        private bool uninstallMode;
        private readonly string readyTitle;
        /// <summary>
        /// Computed once from the detected years; its CanInstall decides whether Install_Click
        /// installs or only checks access.
        /// </summary>
        private readonly Engine.Route route;

        /// <summary>
        /// When uninstall is true, Uninstall_Click is deferred to Loaded, so the confirmation box
        /// appears only once the window is loaded.
        /// </summary>
        public MainWindow(string product, bool uninstall)
        {
            InitializeComponent();
            uninstallMode = uninstall;
            service = new Service(product);
            ProductText.Text = Engine.Products[product].Name;
            VersionText.Text = "For Revit " + Engine.YearSpan(Engine.ProductYears(product));
            // Any key other than the three named falls through to the coordinate wording, and
            // readyTitle below follows the same chain.
            WelcomeTitle.Text = product == "lvstudio" ? "Plan the build in 4D and 5D." : product == "lvmodel" ? "Route and connect MEP in fewer clicks." : product == "lvsolver" ? "Resolve clashes with confidence." : "Coordinate with confidence.";
            readyTitle = product == "lvstudio" ? "Ready to plan." : product == "lvmodel" ? "Ready to model." : product == "lvsolver" ? "Ready to solve clashes." : "Ready to coordinate.";
            MachineText.Text = service.Machine;
            // Maps each detected year to its install folder; only the years feed Plan, and the
            // full pairs go to the log.
            Dictionary<int, string> detected = Service.DetectRevit();
            route = Engine.Plan(product, detected.Keys);
            YearsText.Text = route.Found;
            // With no supported year installed, the same button becomes an access check only,
            // because Install_Click reads route.CanInstall.
            if (!route.CanInstall)
            {
                AdviceText.Text = route.Advice;
                AdviceText.Visibility = Visibility.Visible;
                InstallButton.Content = "Request access";
            }
            Service.Log("Detected Revit: " + String.Join(", ", detected.Select(r => r.Key + "=" + r.Value)) + (route.CanInstall ? "" : "; access-only"));
            // Prefills the access form from the last saved fields; blank fields come back when the
            // file is missing or unreadable.
            Requester requester = Service.LoadRequester();
            PersonBox.Text = requester.person;
            EmailBox.Text = requester.email;
            PhoneBox.Text = requester.phone;
            NoteBox.Text = requester.note;
            // OnClosing saves the form fields back, so entries that were typed but never sent
            // survive to the next run.
            Closing += OnClosing;
            if (uninstall) Loaded += (s, e) => Uninstall_Click(s, e);
        }

        /// <summary>
        /// After each call exactly one of the five panels is visible; a panel missing from the list
        /// would leave all five collapsed.
        /// </summary>
        private void ShowPanel(StackPanel panel)
        {
            foreach (StackPanel candidate in new[] { WelcomePanel, WorkingPanel, SuccessPanel, AuthPanel, ErrorPanel })
                candidate.Visibility = candidate == panel ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The Retry button on this panel repeats the last action according to uninstallMode.
        /// </summary>
        private void Error(Exception ex)
        {
            ErrorText.Text = ex.Message;
            LogText.Text = "Log: " + Service.LogPath;
            Service.Log("Error: " + ex.Message);
            ShowPanel(ErrorPanel);
        }

        /// <summary>
        /// Also wired to Check again and called by Retry, so the busy check is what stops a second
        /// click from starting a parallel run.
        /// </summary>
        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            uninstallMode = false;
            busy = true;
            ShowPanel(WorkingPanel);
            WorkingTitle.Text = route.CanInstall ? "Installing" : "Checking access";
            Progress.Value = 0;
            PercentText.Text = "0%";
            // Progress is created on the UI thread, so its callback runs there even when report is
            // called from inside Task.Run.
            Progress<Tuple<int, string>> progress = new Progress<Tuple<int, string>>(tick =>
            {
                Progress.Value = tick.Item1;
                PercentText.Text = tick.Item1 + "%";
                StatusText.Text = tick.Item2;
            });
            try
            {
                Result result = null;
                // The cast is needed because Progress<T> implements Report explicitly.
                Action<int, string> report = (p, text) => ((IProgress<Tuple<int, string>>)progress).Report(Tuple.Create(p, text));
                // Install assigns result through the captured local; on the access-only path
                // result stays null.
                Reply reply = await Task.Run(() => route.CanInstall ? service.Install(report, out result) : service.CheckAccess(report, out string unused));
                // Access-only path: an Install state means this PC is approved, so the user is
                // told to install a supported year and rerun; Uninstall is hidden because nothing
                // was installed.
                if (!route.CanInstall && reply.State == State.Install)
                {
                    SuccessTitle.Text = "Access approved.";
                    SuccessText.Text = "This PC is approved for " + Engine.Products[service.Product].Name + ". Install Revit " + Engine.YearSpan(Engine.ProductYears(service.Product)) + ", then run this setup again to install.";
                    UninstallButton.Visibility = Visibility.Collapsed;
                    ShowPanel(SuccessPanel);
                }
                else if (reply.State == State.NotAuthorized)
                {
                    // Reason and Message come from the server reply; the access panel then offers
                    // Send request or Check again.
                    ReasonText.Text = reply.Reason + ": " + reply.Message;
                    ShowPanel(AuthPanel);
                }
                else if (reply.State == State.Success)
                {
                    // result comes from Engine.Install and supplies the version, the years and an
                    // optional extra message.
                    SuccessTitle.Text = readyTitle;
                    VersionText.Text = "Version " + result.Version;
                    SuccessText.Text = "Installed for Revit " + String.Join(", ", result.Years) + ". Open Revit, then the " + (service.Product == "lvcoord" || service.Product == "lvsolver" ? "LV Coordinator" : Engine.Products[service.Product].Name) + " tab.";
                    if (!String.IsNullOrEmpty(result.Message)) SuccessText.Text += " " + result.Message;
                    // Running processes are looked up only to add the restart hint; each Process
                    // object is disposed after the count.
                    Process[] running = Process.GetProcessesByName("Revit");
                    if (running.Length > 0) SuccessText.Text += " Revit is running: restart Revit to load this release.";
                    foreach (Process process in running) process.Dispose();
                    ShowPanel(SuccessPanel);
                }
                else Error(new InvalidOperationException(reply.Message));
            }
            catch (Exception ex) { Error(ex); }
            finally { busy = false; }
        }

        /// <summary>
        /// Trimming makes whitespace-only entries count as empty in Send_Click's checks.
        /// </summary>
        private Requester Fields()
        {
            return new Requester { person = PersonBox.Text.Trim(), email = EmailBox.Text.Trim(), phone = PhoneBox.Text.Trim(), note = NoteBox.Text.Trim() };
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            Requester requester = Fields();
            // The note stays optional; name, email and phone must be non-empty after trimming.
            if (requester.person.Length == 0 || requester.phone.Length == 0 || requester.email.Length == 0) { RequestStatus.Text = "Enter your name, email and phone."; return; }
            try { if (new System.Net.Mail.MailAddress(requester.email).Address != requester.email) throw new FormatException(); }
            catch { RequestStatus.Text = "Enter a valid email address."; return; }
            busy = true;
            // Check again is disabled too, because it would start Install_Click while the request
            // is still being sent.
            SendButton.IsEnabled = CheckButton.IsEnabled = false;
            RequestStatus.Text = "Sending request…";
            // Failures, including the final could-not-reach message, appear inline under the form
            // instead of on the error panel.
            try { await Task.Run(() => service.SendRequest(requester)); RequestStatus.Text = "Your request is in the approval list. Check again after approval."; }
            catch (Exception ex) { RequestStatus.Text = ex.Message; }
            finally { busy = false; SendButton.IsEnabled = CheckButton.IsEnabled = true; }
        }

        private async void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            // lvcoord and lvsolver count as one shared install, so the prompt and the result text
            // name both.
            bool shared = service.Product == "lvcoord" || service.Product == "lvsolver";
            string name = shared ? "LV Coordinator and Smart Clash Solver" : Engine.Products[service.Product].Name;
            // When busy, the short-circuit returns before any confirmation box is shown.
            if (busy || MessageBox.Show("Remove " + name + " from Revit on this PC?", "QuasaVel Setup", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            uninstallMode = true;
            busy = true;
            ShowPanel(WorkingPanel);
            StatusText.Text = "Uninstalling";
            try
            {
                // Returns false when some files stay behind because the host still has them open.
                bool removed = await Task.Run(() => service.Uninstall());
                SuccessTitle.Text = "Uninstalled";
                SuccessText.Text = removed ? name + (shared ? " were removed from Revit." : " was removed from Revit.") + " Restart any open Revit to finish unloading the add-in." : name + (shared ? " are removed from Revit." : " is removed from Revit.") + " An open Revit still uses some files: close Revit, then run Uninstall again to delete them.";
                // The Uninstall button stays visible only after a partial removal, so the user can
                // run it again once the host is closed.
                UninstallButton.Visibility = removed ? Visibility.Collapsed : Visibility.Visible;
                ShowPanel(SuccessPanel);
            }
            catch (Exception ex) { Error(ex); }
            finally { busy = false; }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // A clipboard failure is reported under the form instead of escaping the handler.
            try { Clipboard.SetText(service.Machine); }
            catch (Exception ex) { RequestStatus.Text = "Could not copy: " + ex.Message; }
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }

        /// <summary>
        /// A retried uninstall asks for confirmation again.
        /// </summary>
        private void Retry_Click(object sender, RoutedEventArgs e)
        {
            if (uninstallMode) Uninstall_Click(sender, e);
            else Install_Click(sender, e);
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is refused during an operation; after that a failed save is only logged and
            // never blocks closing.
            if (busy) { e.Cancel = true; return; }
            try { Service.SaveRequester(Fields()); }
            catch (Exception ex) { Service.Log("Could not save requester fields: " + ex.Message); }
        }
    }

    /// <summary>
    /// The lowercase field names are the JSON keys in requester.json; empty-string defaults keep
    /// the Trim and Length checks working on a fresh instance.
    /// </summary>
    public sealed class Requester
    {
        public string person = "";
        public string email = "";
        public string phone = "";
        public string note = "";
    }

    public enum State { Install, Success, NotAuthorized, Error }

    /// <summary>
    /// Holds the product's folders and machine ID; the static members handle logging, detection and
    /// saved form fields and can be used without an instance.
    /// </summary>
    public sealed class Service
    {
        /// <summary>
        /// Tried in order; the first host whose check is not in the Error state also becomes the
        /// only allowed origin for the package. QUASAVEL_SETUP_BASES, when set, replaces them with
        /// its space-separated addresses, primary first.
        /// </summary>
        private static readonly string[] Bases = Environment.GetEnvironmentVariable("QUASAVEL_SETUP_BASES")?.Split((char[])null, StringSplitOptions.RemoveEmptyEntries) ?? new[] { "https://api.setup-service.example", "https://backup.setup-service.example" };
        private static readonly object LogLock = new object();
        /// <summary>
        /// Root is a per-user folder under the profile, chosen by the product's Folder; Addins is
        /// the per-user folder under roaming application data.
        /// </summary>
        public readonly string Root; public readonly string Addins = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins");
        public readonly string Product, Machine;
        public static readonly string Local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuasaVel");
        public static readonly string LogPath = Path.Combine(Local, "setup.log");
        /// <summary>
        /// When set, DetectRevit reports nothing, which forces the access-only route.
        /// </summary>
        public static bool NoRevit;

        public Service(string product) : this(product, ReadMachine()) { }
        /// <summary>
        /// Sets TLS 1.2 for every later HttpWebRequest in the process; the assignment replaces the
        /// enabled protocols rather than adding to them.
        /// </summary>
        public Service(string product,string machine) { Product=product; Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".quasavel",Engine.Products[product].Folder); Machine=machine; ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12; Log("Setup started: "+product); }

        /// <summary>
        /// The 64-bit registry view lets a 32-bit process read the same value; a missing key or
        /// value gives null, which CheckAccess rejects.
        /// </summary>
        private static string ReadMachine()
        {
            using(RegistryKey baseKey=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64))
            using(RegistryKey key=baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                return key?.GetValue("MachineGuid") as string;
        }

        /// <summary>
        /// The lock serializes appends from the UI thread and background tasks; exceptions are not
        /// caught here and reach the caller.
        /// </summary>
        public static void Log(string message)
        {
            lock(LogLock) { Directory.CreateDirectory(Local); File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+" "+message+Environment.NewLine); }
        }

        /// <summary>
        /// Collects (year, folder) candidates from fixed paths, the product's registry keys and
        /// uninstall entries, then lets Engine.FindRevit filter them using File.Exists as the
        /// probe.
        /// </summary>
        public static Dictionary<int,string> DetectRevit()
        {
            if(NoRevit) return new Dictionary<int,string>();
            var candidates=new List<KeyValuePair<int,string>>(); string programFiles=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // For a 32-bit process ProgramFiles resolves to the x86 folder, so both the literal
            // path and the resolved path are added.
            foreach(int year in Engine.SupportedYears) { candidates.Add(new KeyValuePair<int,string>(year,@"C:\Program Files\Autodesk\Revit "+year)); if(programFiles.Length>0) candidates.Add(new KeyValuePair<int,string>(year,Path.Combine(programFiles,"Autodesk","Revit "+year))); }
            try {
                using(RegistryKey baseKey=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64)) {
                    using(RegistryKey key=baseKey.OpenSubKey(@"SOFTWARE\Autodesk\Revit")) foreach(string name in key?.GetSubKeyNames()??new string[0]) {
                        // Subkeys where YearFromName returns 0 are skipped.
                        int year=Engine.YearFromName(name); if(year==0) continue;
                        // Each build subkey adds its InstallationLocation; a missing value adds a
                        // null folder.
                        using(RegistryKey product=key.OpenSubKey(name)) foreach(string build in product?.GetSubKeyNames()??new string[0]) using(RegistryKey buildKey=product.OpenSubKey(build)) candidates.Add(new KeyValuePair<int,string>(year,buildKey?.GetValue("InstallationLocation") as string));
                    }
                    using(RegistryKey uninstall=baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                        foreach(string id in uninstall?.GetSubKeyNames()??new string[0]) using(RegistryKey app=uninstall.OpenSubKey(id)) {
                            // Uninstall entries are matched by DisplayName.
                            int year=Engine.YearFromName(app?.GetValue("DisplayName") as string); if(year!=0) candidates.Add(new KeyValuePair<int,string>(year,app.GetValue("InstallLocation") as string));
                        }
                }
            } catch(Exception ex) { Log("Registry Revit lookup failed: "+ex.Message); }
            return Engine.FindRevit(candidates,File.Exists);
        }

        public static int[] DetectYears() { return DetectRevit().Keys.OrderBy(y=>y).ToArray(); }
        /// <summary>
        /// Reads the file version of the API dll in each detected folder; any exception this throws
        /// propagates to the caller.
        /// </summary>
        public static Dictionary<int,string> DetectVersions() { return DetectRevit().ToDictionary(e=>e.Key,e=>FileVersionInfo.GetVersionInfo(Path.Combine(e.Value,"RevitAPI.dll")).FileVersion); }

        public static Requester LoadRequester()
        {
            string path=Path.Combine(Local,"requester.json");
            // A file holding JSON null deserializes to null and is replaced by blank fields; a
            // parse error also gives blank fields.
            try { return File.Exists(path) ? Engine.Json.Deserialize<Requester>(File.ReadAllText(path)) ?? new Requester() : new Requester(); }
            catch(Exception) { Log("Requester settings unreadable; using blank fields."); return new Requester(); }
        }

        public static void SaveRequester(Requester requester)
        {
            Directory.CreateDirectory(Local); File.WriteAllText(Path.Combine(Local,"requester.json"),Engine.Json.Serialize(requester));
        }

        private static HttpWebRequest Request(Uri uri,string method)
        {
            // With redirects disabled, a 3xx comes back as a response, which TextResponse rejects
            // instead of following it to another host.
            HttpWebRequest request=(HttpWebRequest)WebRequest.Create(uri); request.Method=method; request.Timeout=30000; request.ReadWriteTimeout=30000; request.AllowAutoRedirect=false; request.UserAgent="QuasaVelSetup/"+Engine.SetupVersion; return request;
        }

        private static string TextResponse(HttpWebRequest request)
        { using(HttpWebResponse response=(HttpWebResponse)request.GetResponse()) { if(response.StatusCode<HttpStatusCode.OK||response.StatusCode>=HttpStatusCode.MultipleChoices) throw new IOException("Unexpected HTTP response."); using(var reader=new StreamReader(response.GetResponseStream())) return reader.ReadToEnd(); } }

        public Reply CheckAccess(Action<int,string> progress,out string baseUrl)
        {
            // baseUrl stays null unless some host answers; the machine ID must parse as a GUID
            // before it goes into the query.
            baseUrl=null; Reply reply; Guid unused; if(!Guid.TryParse(Machine,out unused)) return new Reply{ Message="Could not read this PC's Machine ID."};
            // For example, if the primary gives Error and the backup gives NotAuthorized, the loop
            // returns NotAuthorized with baseUrl set to the backup.
            reply=new Reply(); foreach(string host in Bases) { Log("Checking authorization via "+host); progress(5,"Checking this PC's access"); reply=Engine.ReadCheck(()=>TextResponse(Request(new Uri(host+"/v1/check?machine="+Uri.EscapeDataString(Machine)+"&version="+Engine.SetupVersion+"&product="+Product),"GET"))); if(reply.State!=State.Error) { baseUrl=host; break; } Log("Check unreachable or invalid response."); }
            Log("Authorization outcome: "+reply.State+" "+reply.Reason); return reply;
        }

        public Reply Install(Action<int,string> progress,out Result result)
        {
            // Any check state other than Install is returned unchanged, so NotAuthorized reaches
            // the access panel.
            result=null; string baseUrl; Reply check=CheckAccess(progress,out baseUrl); if(check.State!=State.Install) return check; Log("Authorized release "+check.Version);
            try {
                // Pkg must be relative: absolute URIs, "//" links and backslashes are rejected,
                // and the path resolves against baseUrl plus a trailing slash.
                Uri absoluteUrl; Uri packageUri; if(!Uri.TryCreate(check.Pkg,UriKind.Absolute,out absoluteUrl)&&!check.Pkg.StartsWith("//",StringComparison.Ordinal)&&!check.Pkg.Contains("\\")) packageUri=new Uri(new Uri(baseUrl+"/"),check.Pkg); else throw new InvalidDataException("Server returned an invalid package link.");
                // The resolved link must stay HTTPS on the same authority that answered the check,
                // so "../" segments or an embedded host cannot move the download elsewhere.
                if(packageUri.Scheme!=Uri.UriSchemeHttps||packageUri.Authority!=new Uri(baseUrl).Authority) throw new InvalidDataException("Invalid package origin.");
                // The download fills 10–60%: with ContentLength 2,000,000 and 1,000,000 bytes
                // read, 10+50*1000000/2000000 = 35; an unknown length keeps it at 10.
                Log("Downloading authorized package"); byte[] bytes; var download=Request(packageUri,"GET"); using(HttpWebResponse response=(HttpWebResponse)download.GetResponse()) { if(response.StatusCode!=HttpStatusCode.OK) throw new IOException("Package download failed."); using(Stream http=response.GetResponseStream()) using(MemoryStream output=new MemoryStream()) { byte[] buffer=new byte[65536]; int count; while((count=http.Read(buffer,0,buffer.Length))>0) { output.Write(buffer,0,count); progress(response.ContentLength>0?10+(int)(50*output.Length/response.ContentLength):10,"Downloading package ("+(output.Length/1024)+" KB)"); } bytes=output.ToArray(); } }
                // Engine.Install's progress callback both logs each message and forwards it to the
                // window.
                var versions=DetectVersions(); result=Engine.Install(bytes,check.Sha256,Product,check.Version,versions.Keys,Root,Addins,Engine.Template(Product),(percent,message)=>{Log(message);progress(percent,message);},versions); Log("Install outcome: "+result.State+" "+result.Message);
                return result.State==State.Error?new Reply{Message=result.Message}:new Reply{State=State.Success,Version=result.Version};
            } catch(Exception ex) { string message=ex is WebException?"Package download failed. Please try again.":ex.Message; Log("Install error: "+message); return new Reply{Message=message}; }
        }

        public void SendRequest(Requester requester)
        {
            // The fields are saved before posting, so they persist even when every host fails.
            SaveRequester(requester); var body=Engine.Json.Serialize(new { machine=Machine,person=requester.person,phone=requester.phone,email=requester.email,pc=Environment.MachineName,note=requester.note,source="installer",version=Engine.SetupVersion,product=Product }); byte[] data=Encoding.UTF8.GetBytes(body);
            // Any exception, including a non-2xx reply, moves on to the next host; the method
            // returns at the first accepted post.
            foreach(string host in Bases) { try { Log("Submitting access request via "+host); var request=Request(new Uri(host+"/v1/request-access"),"POST"); request.ContentType="application/json"; request.ContentLength=data.Length; using(Stream stream=request.GetRequestStream()) stream.Write(data,0,data.Length); TextResponse(request); Log("Access request is in the approval list."); return; } catch(Exception) { Log("Access request endpoint unreachable or rejected request."); } }
            throw new IOException("Could not reach QuasaVel. Your request was not confirmed. Please try again.");
        }
        public bool Uninstall()
        {
            Log("Uninstall started");
            // false means files still in use remain under Root, and the window then keeps
            // Uninstall available.
            bool complete=Engine.Uninstall(Root,Addins,Engine.Template(Product),Product); Log(complete?"Uninstall complete":"Uninstall complete; files in use by Revit remain under "+Root); return complete;
        }
    }
}
