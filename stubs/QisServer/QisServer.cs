// Stand-in for the university's QIS portal, serving what NotenChecker reads: a login form, the start
// page, Prüfungsverwaltung, Notenspiegel, the grade table and the logout, for one account.
// Usage: QisServer PORT USER PASSWORD RECORDS, RECORDS holding one exam a line:
// number;title;term;date;grade;status;note;attempt
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace QisServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            string[] records = File.ReadAllLines(args[3]).Where(line => line.Trim() != "").ToArray();
            HashSet<string> sessions = new HashSet<string>();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                string rds = "http://" + request.Url.Authority + "/qisserver/rds?state=";
                string state = request.QueryString["state"], type = request.QueryString["type"], page = request.QueryString["page"];
                Cookie cookie = request.Cookies["session"];
                bool loggedIn = cookie != null && sessions.Contains(cookie.Value);
                string body;
                if (state == "user" && type == "1" && request.HttpMethod == "POST")
                {
                    Dictionary<string, string> form = new StreamReader(request.InputStream).ReadToEnd().Split('&')
                        .Select(pair => pair.Split('=')).ToDictionary(pair => WebUtility.UrlDecode(pair[0]), pair => WebUtility.UrlDecode(pair.Length > 1 ? pair[1] : ""));
                    if (form.ContainsKey("username") && form["username"] == args[1] && form.ContainsKey("password") && form["password"] == args[2])
                    {
                        string session = Guid.NewGuid().ToString("N");
                        sessions.Add(session);
                        context.Response.SetCookie(new Cookie("session", session, "/"));
                        body = "<h1>Willkommen</h1>\n<li><a href=\"" + rds + "pages&amp;page=verwaltung\">Prüfungsverwaltung</a></li>";
                    }
                    else
                        body = "<h1>Anmeldung fehlgeschlagen</h1>";
                }
                else if (state == "user" && type == "4")
                {
                    if (cookie != null)
                        sessions.Remove(cookie.Value);
                    body = "<h1>Sie sind abgemeldet.</h1>";
                }
                else if (!loggedIn || page == null)
                    body = "<form method=\"post\" action=\"" + rds + "user&amp;type=1\">\n<input type=\"text\" name=\"username\">\n"
                         + "<input type=\"password\" name=\"password\">\n<input type=\"submit\" value=\"Anmelden\">\n</form>";
                else if (page == "verwaltung")
                    body = "<h1>Prüfungsverwaltung</h1>\n<li><a href=\"" + rds + "pages&amp;page=notenspiegel\">Notenspiegel</a></li>";
                else if (page == "notenspiegel")
                    body = "<h1>Notenspiegel</h1>\n<p>Abschluss Bachelor</p>\n<li><a href=\"" + rds + "pages&amp;page=leistungen\">"
                         + "<IMG title=\"Leistungen für Abschluss Bachelor\" src=\"info.gif\"></a></li>";
                else
                    body = "<table>\n" + string.Concat(records.Select(record => "<tr>\n" + string.Concat(record.Split(';').Select(field =>
                        "<TD class=tabelle1_alignleft>" + field.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") + "</TD>\n")) + "</tr>\n")) + "</table>";
                byte[] answer = Encoding.UTF8.GetBytes("<html><body>\n" + body + "\n</body></html>");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
