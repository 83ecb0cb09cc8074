/*
 * Logs into a web exam-administration portal through a WinForms WebBrowser, walks its pages to the
 * grade table and returns the grades as an XML string. Check only starts the run. Every later step
 * runs in the DocumentCompleted handler, which dispatches on currentState, so each step sets the
 * next state before it navigates or clicks. Parsed rows go through the nested NotenXmlGenerator,
 * whose finished document reaches the completed callback before logout. An exception thrown by a
 * step is passed to errorH as its message, and a logout navigation follows.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Xml;
using System.IO;

namespace AldeDor.Domain
{
    class NotenChecker
    {
        /// <summary>
        /// Receives the finished grade XML from DocumentStateParsemarks once the table has been
        /// parsed.
        /// </summary>
        public delegate void CheckCompleted(string xmlString);
        /// <summary>
        /// Receives the message of any exception caught in the DocumentCompleted handler; the step
        /// methods wrap their failures in German messages meant for this callback.
        /// </summary>
        public delegate void ErrorHandler(string errorText);
        public delegate void StateChanged(checkStates state);

        /// <summary>
        /// NOTHING and LOGIN_FAILED have no case in DocumentLoadedCompletly, so a page that
        /// finishes loading in either state ends in the invalid-operation error.
        /// </summary>
        public enum checkStates { NOTHING, CONNECT, LOGIN, LOGIN_FAILED, PARSE_MARKS, DISCONNECT };
        // The portal's scheme and host come from the environment variable QIS_SERVER.
        private static readonly string QIS_SERVER = Environment.GetEnvironmentVariable("QIS_SERVER") ?? "https://qis2.hs-karlsruhe.de";
        /// <summary>
        /// Both URLs are built once, at type initialization, so QIS_SERVER is read only on first
        /// use of the class.
        /// </summary>
        private static readonly string LOGIN_PAGE = QIS_SERVER + "/qisserver/rds?state=user&type=0&topitem=&breadCrumbSource=portal&topitem=functions";
        private static readonly string LOGOUT_PAGE = QIS_SERVER + "/qisserver/rds?state=user&type=4&category=auth.logout&menuid=logout&breadcrumb=Logout&breadCrumbSource=loggedin";

        private CheckCompleted completed;
        private StateChanged statech;
        private ErrorHandler errorH;
        private string user;
        private string pass;
        private WebBrowser webBr;
        /// <summary>
        /// Decides which step handles the next finished page; ChangeState is its only writer, so
        /// statech sees every transition.
        /// </summary>
        private checkStates currentState;

        public NotenChecker(CheckCompleted completed, StateChanged statech, ErrorHandler errorH)
        {
            this.completed = completed;
            this.statech = statech;
            this.errorH = errorH;
            // The callbacks must already be assigned here, because ResetWebbrowser reports the
            // NOTHING state through statech.
            ResetWebbrowser();
        }

        private void ResetWebbrowser()
        {
            webBr = new WebBrowser();
            // Suppresses script error dialog boxes from the portal pages so they don't stop the
            // page sequence.
            webBr.ScriptErrorsSuppressed = true;
            webBr.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBr_DocumentCompleted);
            ChangeState(checkStates.NOTHING);
        }

        #region properties

        public string User
        {
            get { return user; }
            set { this.user = value; }
        }

        public string Pass
        {
            set { this.pass = value; }
        }

        #endregion

        /// <summary>
        /// Only starts navigation; results arrive later through the callbacks when the browser
        /// raises DocumentCompleted.
        /// </summary>
        public void Check()
        {
            ChangeState(checkStates.CONNECT);
            webBr.Navigate(LOGIN_PAGE);
        }

        /// <summary>
        /// Finds the href of an anchor that follows a '&gt;' and optional spaces and whose text
        /// starts with label, e.g. '&gt; &lt;a href="x?a=1&amp;amp;b=2"&gt;Notenspiegel' yields
        /// 'x?a=1&amp;b=2'. The label is inserted into the pattern unescaped, so regex characters
        /// in it act as pattern syntax. Without a match, results[0] throws, and the callers turn
        /// that into their own error.
        /// </summary>
        private static string GetLinkOfLabel(string source, string label)
        {
            MatchCollection results = Regex.Matches(source, "(?<=>( *)<(a|A)(.*)(href|HREF)=\")([^\"]*)(?=\">" + label + ")");
            return results[0].Value.Replace("&amp;", "&");
        }

        #region state handling

        private void DocumentStateConnect(HtmlElement bodyEl)
        {
            try
            {
                HtmlElementCollection inputs = bodyEl.GetElementsByTagName("input");
                // Relies on the first three inputs of the login page being user id, password and
                // submit, in that order.
                if (inputs.Count >= 3)
                {
                    HtmlElement input_el_uid = inputs[0];
                    HtmlElement input_el_pwd = inputs[1];
                    HtmlElement input_el_submit = inputs[2];

                    input_el_uid.SetAttribute("value", this.user);
                    input_el_pwd.SetAttribute("value", this.pass);
                    // The state must change before the click, because the click starts the
                    // navigation whose DocumentCompleted has to be handled as LOGIN.
                    ChangeState(checkStates.LOGIN);
                    input_el_submit.InvokeMember("Click");

                }
                else
                    throw new Exception("Login Felder konnten nicht ermittelt werden.");
            }
            catch (Exception)
            {
                // Every failure here, including the missing-fields one, surfaces as this one
                // connection message.
                throw new Exception("Verbindung zum Hochschuldienst konnte nicht aufgebaut werden.");
            }
        }

        private void DocumentStateDisconnect(HtmlElement bodyEl)
        {
            // Marks the run as finished once the logout page has loaded.
            ChangeState(checkStates.NOTHING);
        }

        private void DocumentStateLogin(HtmlElement bodyEl)
        {
            // On the portal's failure text, LOGIN_FAILED is reported and no further navigation or
            // logout is started.
            if (bodyEl.InnerText.Contains("Anmeldung fehlgeschlagen"))
            {
                ChangeState(checkStates.LOGIN_FAILED);
                return;
            }
            // The state stays LOGIN, so each page reached by the navigations in
            // DocumentStateGetmarks comes back through this check.
            DocumentStateGetmarks(bodyEl);
        }

        private void DocumentStateGetmarks(HtmlElement bodyEl)
        {
            try
            {
                // Picks the next hop from the page content: without 'Notenspiegel' it follows the
                // Prüfungsverwaltung link, with it but without 'Abschluss ' it follows the
                // Notenspiegel link, and on the degree page it follows the link ahead of the
                // 'Leistungen für' image.
                if (!bodyEl.InnerHtml.Contains("Notenspiegel"))
                {
                    string url = GetLinkOfLabel(bodyEl.InnerHtml, "Prüfungsverwaltung");
                    webBr.Navigate(url);
                    return;
                }
                else if (!bodyEl.InnerHtml.Contains("Abschluss "))
                {
                    string url = GetLinkOfLabel(bodyEl.InnerHtml, "Notenspiegel");
                    webBr.Navigate(url);
                    return;
                }
                else if (bodyEl.InnerHtml.Contains("Abschluss "))
                {
                    string url = GetLinkOfLabel(bodyEl.InnerHtml, "<IMG title=\"Leistungen für ");
                    // PARSE_MARKS is set before navigating so that the table page is parsed
                    // instead of walked again.
                    ChangeState(checkStates.PARSE_MARKS);
                    webBr.Navigate(url);
                    return;
                }
                throw new Exception();
            }
            catch (Exception)
            {
                throw new Exception("Notenspiegel konnte nicht gefunden werden.");
            }
        }

        private void DocumentStateParsemarks(HtmlElement bodyEl)
        {
            try
            {
                NotenXmlGenerator gen = new NotenXmlGenerator();
                // Each match is the content of one cell whose class starts with tabelle1_; since
                // '.' does not cross line breaks, a cell must open and close on one line to be
                // found.
                MatchCollection mcRecords = Regex.Matches(bodyEl.InnerHtml, @"(?<=<TD class=tabelle1_.*>)(.*)(?=</TD>)");

                // Each table row yields eight tabelle1_ cells in fixed order (number, title, term,
                // date, grade, status, note, attempt), so the step is 8. A trailing
                // partial row throws on the index access and ends in the generic parse error.
                for (int i = 0; i < mcRecords.Count; i += 8)
                {
                    string pruefungsnummer = mcRecords[i].Value.Trim();
                    string pruefungstext = mcRecords[i + 1].Value.Trim();
                    string semester = mcRecords[i + 2].Value.Trim();
                    string datum = mcRecords[i + 3].Value.Trim();

                    DateTime pruefungsdatum = GetExamDate(datum);
                    // Keeps only the text before the first space, e.g. '1,7 x' becomes '1,7'.
                    string note = mcRecords[i + 4].Value.Trim().Split(' ')[0].Trim();
                    bool status = mcRecords[i + 5].Value.Trim() == "bestanden";
                    string vermerk = mcRecords[i + 6].Value.Trim();
                    string versuchtext = mcRecords[i + 7].Value.Trim();
                    // A non-numeric attempt cell throws here and ends in the parse error.
                    int versuch = int.Parse(versuchtext);

                    gen.AppendRecord(pruefungsnummer, status, pruefungstext, semester, pruefungsdatum, note, vermerk, versuch);
                }
                // The callback gets the XML before logout starts; the logout page's own completion
                // later moves the state to NOTHING.
                completed(gen.GetCompleteXml());
                DisconnectService();
            }
            catch (Exception)
            {
                throw new Exception("Noten konnten nicht ausgelesen werden.");
            }

        }

        /// <summary>
        /// An unparseable cell, such as an empty one, yields DateTime's default value instead of an
        /// error; the format provider is null, so the current culture applies.
        /// </summary>
        private DateTime GetExamDate(string date)
        {
            try
            {
                return DateTime.ParseExact(date, "dd.MM.yyyy", null);
            }
            catch (Exception)
            {
                return new DateTime();
            }
        }

        private void DisconnectService()
        {
            ChangeState(checkStates.DISCONNECT);
            webBr.Navigate(LOGOUT_PAGE);
        }

        #endregion

        #region webbrowser

        private void DocumentLoadedCompletly()
        {
            HtmlElement body = webBr.Document.Body;

            switch (currentState)
            {
                case checkStates.CONNECT:
                    DocumentStateConnect(body);
                    break;
                case checkStates.LOGIN:
                    DocumentStateLogin(body);
                    break;
                case checkStates.DISCONNECT:
                    DocumentStateDisconnect(body);
                    break;
                case checkStates.PARSE_MARKS:
                    DocumentStateParsemarks(body);
                    break;
                default:
                    throw new Exception("Ungültige Operation.");
            }
        }

        void webBr_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            try
            {
                DocumentLoadedCompletly();
            }
            catch (Exception ex)
            {
                // After reporting, a logout is started whether or not the login succeeded; its
                // page completion is then handled in DISCONNECT state.
                errorH(ex.Message);
                DisconnectService();
            }
        }

        #endregion

        private void ChangeState(checkStates state)
        {
            currentState = state;
            // statech runs synchronously, inside whichever step caused the change.
            statech(state);
        }

        #region helper class

        /// <summary>
        /// Builds one XML document incrementally: the constructor opens the root, AppendRecord adds
        /// a note element per exam, and GetCompleteXml closes the root and returns the text, after
        /// which the writer is closed and accepts no more records.
        /// </summary>
        private class NotenXmlGenerator
        {
            private const string NOTENSPIEGEL_NAMESPACE = "http://notes.example/NotenChecker/Notenspiegel.xsd";
            private MemoryStream memStream;
            private XmlWriter writer;

            public NotenXmlGenerator()
            {
                this.memStream = new MemoryStream();
                XmlWriterSettings settings = new XmlWriterSettings();
                // No byte-order mark, so the decoded string starts directly with the XML
                // declaration.
                settings.Encoding = new UTF8Encoding(false);
                settings.ConformanceLevel = ConformanceLevel.Document;
                settings.Indent = true;

                this.writer = XmlWriter.Create(memStream, settings);
                writer.WriteStartDocument();
                writer.WriteStartElement("nsp", "noten", NOTENSPIEGEL_NAMESPACE);
                // Declares the nsp prefix on the root so child elements written in the same
                // namespace reuse it.
                writer.WriteAttributeString("xmlns", "nsp", null, NOTENSPIEGEL_NAMESPACE);
            }

            public void AppendRecord(string prnr, bool status, string pruefungstext, string semester, DateTime pruefungsdatum, 
                                     string note, string vermerk, int versuch)
            {
                // Converts values to XML Schema style: true becomes 'true', dates use yyyy-MM-dd,
                // and attempts are plain integers.
                string std_status = status.ToString().ToLower();
                string std_pruefungsdatum = pruefungsdatum.ToString("yyyy-MM-dd");
                string std_versuch = versuch.ToString();

                writer.WriteStartElement("note", NOTENSPIEGEL_NAMESPACE);
                writer.WriteAttributeString("PrNr", prnr);
                writer.WriteAttributeString("Status", std_status);
                writer.WriteElementString("Pruefungstext", NOTENSPIEGEL_NAMESPACE, pruefungstext);
                writer.WriteElementString("Semester", NOTENSPIEGEL_NAMESPACE, semester);
                writer.WriteElementString("Pruefungsdatum", NOTENSPIEGEL_NAMESPACE, std_pruefungsdatum);
                writer.WriteElementString("Note", NOTENSPIEGEL_NAMESPACE, note);
                writer.WriteElementString("Vermerk", NOTENSPIEGEL_NAMESPACE, vermerk);
                writer.WriteElementString("Versuch", NOTENSPIEGEL_NAMESPACE, std_versuch);
                writer.WriteEndElement();
            }

            public string GetCompleteXml()
            {
                // Closes the root element left open by the constructor; the bytes are read from
                // memStream only after the writer is flushed and closed.
                writer.WriteEndElement();
                this.writer.Flush();
                this.writer.Close();
                return Encoding.UTF8.GetString(memStream.ToArray());
            }
        }

        #endregion    
    }
}
