// Stand-in for the stock site's monthly revenue pages, which can't be reached here.
// Started with a prefix such as http://127.0.0.1:8080/, it answers GET /d/s/earning_<id>.html with
// one table built from revenue/<id>.csv (one line a month, nine fields), until it is stopped.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace RevenueSite
{
    class Program
    {
        static readonly string[] titles = { "去年同月", "去年營收", "去年年增率", "月份", "營收", "年增率", "累計營收", "累計年增率", "" };

        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Match id = Regex.Match(context.Request.Url.AbsolutePath, @"^/d/s/earning_(\w+)\.html$");
                string file = Path.Combine(AppContext.BaseDirectory, "revenue", id.Groups[1].Value + ".csv");
                if (id.Success && File.Exists(file))
                {
                    StringBuilder page = new StringBuilder("<html><body><table>\n");
                    AddRow(page, titles);
                    foreach (string line in File.ReadAllLines(file))
                        AddRow(page, line.Split(','));
                    byte[] body = Encoding.UTF8.GetBytes(page.Append("</table></body></html>\n").ToString());
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        static void AddRow(StringBuilder page, string[] fields)
        {
            page.Append("<tr>");
            foreach (string field in fields)
                page.Append("<td class=\"ttt\" align=\"center\" width=\"11%\">" + field + "</td>");
            page.Append("</tr>\n");
        }
    }
}
