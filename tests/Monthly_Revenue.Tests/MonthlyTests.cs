using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Monthly_Revenue.Tests
{
    // Each test runs the built program as its users do, in a fresh folder of its own.
    public class MonthlyTests
    {
        // A revenue page: a header row, then a row of nine cells a month, given as "growth/cumulative growth".
        static string Page(params string[] months)
        {
            string Row(params string[] cells) =>
                "<tr>" + string.Concat(cells.Select(c => "<td class=\"ttt\" align=\"center\" width=\"11%\">" + c + "</td>")) + "</tr>\n";
            // Page("20/5") gives a header of nine 項目 cells, then the row 114/1, 1000, 5%, 115/1,
            // 1250, 20%, 3000, 5%, empty. The sixth cell is growth, the eighth is cumulative
            // growth, and row i is month i + 1.
            return "<table>\n" + Row(Enumerable.Repeat("項目", 9).ToArray())
                + string.Concat(months.Select(m => m.Split('/')).Select((m, i) =>
                    Row($"114/{i + 1}", "1000", "5%", $"115/{i + 1}", "1250", m[0] + "%", "3000", m[1] + "%", "")))
                + "</table>";
        }

        static string Folder(string stockIds, params (string id, string page)[] cache)
        {
            // A new folder per call keeps tests from sharing cached pages or reports.
            string dir = Directory.CreateTempSubdirectory("monthly").FullName;
            File.WriteAllText(Path.Combine(dir, "stock_id.txt"), stockIds);
            foreach (var (id, page) in cache)
                File.WriteAllText(Path.Combine(dir, @"Revenue\" + id + ".xml"), page);
            return dir;
        }

        // Runs the program with the given input; any download goes to server (by default a closed port, so it fails).
        static string Run(string dir, string input, string server = "http://127.0.0.1:9")
        {
            // The default server is port 9 on loopback, so any page that is not cached fails to
            // download.
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Monthly_Revenue.dll"))
            { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.Environment["MSXML2_SERVER"] = server;
            using Process process = Process.Start(start);
            // Closing stdin right after the month line ends the input, so the program cannot wait
            // for more.
            process.StandardInput.WriteLine(input);
            process.StandardInput.Close();
            // Output is read to the end before waiting, so the program cannot block on a full
            // pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        /// <summary>
        /// Single throws unless exactly one file ends in "-&lt;month&gt;.txt".
        /// </summary>
        static string[] Report(string dir, int month) =>
            File.ReadAllLines(Directory.GetFiles(dir, "*-" + month + ".txt").Single());

        [Fact]
        public void ScreensCachedPagesForTheTypedMonth()
        {
            // For month 3 the rows give 1101 30/2.5, 1102 30/5, 1103 25/0 and 1104 n.a./5. Only
            // 1101 is expected in the report.
            string dir = Folder("1101\n1102\n1103\n1104\n上市\n",
                ("1101", Page("20/5", "25/5", "30/2.5")),
                ("1102", Page("19.9/5", "25/5", "30/5")),
                ("1103", Page("25/1", "25/1", "25/0")),
                ("1104", Page("25/5", "25/5", "n.a./5")));

            string output = Run(dir, "3");

            Assert.DoesNotContain("Wrong input", output);
            Assert.Contains("1104 is ok", output);
            Assert.DoesNotContain("上市", output);
            string[] report = Report(dir, 3);
            Assert.Equal(2, report.Length);
            // The line quotes the sixth and eighth cells of the typed month's row.
            Assert.Equal("1101 [月營收年成長= 30%] [累計月營收成長率= 2.5%]", report[0]);
            Assert.Matches(@"^Time: [\d.]+ms\(毫秒\)$", report[1]);
        }

        [Fact]
        public void FirstTwoMonthsTestOnlyTheMonthsThatExist()
        {
            // Each page has only two month rows, so months 1 and 2 are the only ones to test.
            string dir = Folder("2001\n2002\n上市\n", ("2001", Page("25/5", "21/6")), ("2002", Page("10/1", "30/2")));

            Run(dir, "1");
            Run(dir, "2");

            string[] first = Report(dir, 1), second = Report(dir, 2);
            Assert.Equal(2, first.Length);
            Assert.Equal("2001 [月營收年成長= 25%] [累計月營收成長率= 5%]", first[0]);
            Assert.Equal(2, second.Length);
            Assert.Equal("2001 [月營收年成長= 21%] [累計月營收成長率= 6%]", second[0]);
        }

        [Fact]
        public void DownloadsAndCachesAPageThatIsNotCached()
        {
            // Binding port 0 gets a free port; stopping it frees that port for the HttpListener.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string server = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string page = Page("25/5", "25/5", "25/5");
            using var listener = new HttpListener();
            listener.Prefixes.Add(server + "/");
            listener.Start();
            // Only 3001's page is served; 3002 gets 404, and no cache file is expected for it.
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    if (context.Request.Url.AbsolutePath == "/d/s/earning_3001.html")
                        context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(page));
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
            string dir = Folder("3001\n3002\n上市\n");

            Run(dir, "3", server);

            Assert.Equal(page, File.ReadAllText(Path.Combine(dir, @"Revenue\3001.xml")));
            Assert.False(File.Exists(Path.Combine(dir, @"Revenue\3002.xml")));
            Assert.StartsWith("3001 [月營收年成長= 25%]", Report(dir, 3)[0]);
        }

        [Theory]
        [InlineData("")]
        [InlineData("13")]
        public void EnterAloneOrAMonthOutOfRangeKeepsTheMonthComputedFromToday(string input)
        {
            string dir = Folder("1101\n上市\n", ("1101", Page("25/5")));

            string output = Run(dir, input);

            // Before the 12th the expected month is two back, otherwise one. The file's year is
            // the Gregorian year minus 1911, so year 114 month 1 gives 114-1.txt.
            DateTime period = DateTime.Now.AddMonths(DateTime.Now.Day < 12 ? -2 : -1);
            Assert.Contains("Wrong input", output);
            Assert.Matches("^Time: ", File.ReadAllText(Path.Combine(dir, (period.Year - 1911) + "-" + period.Month + ".txt")));
        }
    }
}
