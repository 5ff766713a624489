/*
 * Builds a list of stocks whose yearly revenue growth passed a threshold for a chosen reporting
 * month. Main picks that month from today's date, or from a typed month, then reads stock ids from
 * stock_id.txt. For each id, monthly_revenue loads the revenue page from a Revenue folder or
 * downloads it, reads the table into a 9 by 13 grid and appends the stock to a result file when
 * the growth checks pass. The static pricing_year and pricing_month are shared state: Main must
 * set them before any WebSearch call, because financial_ratio reads them to choose grid columns
 * and to name the output file.
 */
using MSXML2;
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Monthly_Revenue
{
    class Monthly
    {
        static int year;
        static int month;
        static int day;
        public static int pricing_year;
        public static int pricing_month;

        /// <summary>
        /// Runs once, before Main, so year, month and day all come from the same start-up date;
        /// both pricing fields start as today's values and Main then moves them back.
        /// </summary>
        static Monthly()
        {
            //Republic of China (Minguo) year
            year = DateTime.Now.Year - 1911;
            month = DateTime.Now.Month;
            day = DateTime.Now.Day;
            pricing_year = year;
            pricing_month = month;
        }

        static void Main(string[] args)
        {
            //按時間計時--軟件啓動時間
            DateTime startTime = DateTime.Now;
            monthly_revenue revenue = new monthly_revenue();
            
            Console.WriteLine("You can input an suitable month or just press the key ENTRY.");
            string input = Console.ReadLine();

            // The reporting month goes back two months before the 12th of the month and one month
            // from the 12th on. Examples: on March 5 the result is 1, on March 20 it is 2, and on
            // February 5 it is 12 of the previous year.
            if (month >= 3)
            {
                if (day < 12)
                {
                    pricing_month = month - 2;
                }
                else
                {
                    pricing_month = month - 1;
                }
            }
            else if (month == 2)
            {
                if (day < 12)
                {
                    pricing_month = 12;
                    pricing_year = year - 1;
                }
                else
                {
                    pricing_month = month - 1;
                }
            }
            else
            {
                // In January both branches land in the previous year: month 11 before the 12th and
                // month 12 from the 12th on.
                if (day < 12)
                {
                    pricing_month = 11;
                }
                else
                {
                    pricing_month = 12;
                }
                pricing_year = year - 1;
            }

            try
            {
                // A typed month from 1 to 12 overrides the computed one. Pressing only ENTER or
                // typing any other month throws, so "Wrong input" is printed and the computed month is kept.
                int typed = Convert.ToInt32(input);
                if (typed < 1 || typed > 12)
                    throw new ArgumentOutOfRangeException(nameof(input));
                // Only the month is replaced; pricing_year keeps the computed value, so typing 5
                // in January reads month 5 of the previous year.
                if(args!=null)
                   pricing_month = typed;
            }
            catch
            {
                Console.WriteLine("Wrong input");
            }
           
            
            // The path is relative to the working directory, and each line is taken as one stock
            // id.
            string[] lines = System.IO.File.ReadAllLines(@"stock_id.txt");
            // The bound stops one line short, so the file's last line is never searched. A file
            // with two lines searches only the first, and a file with one line or none searches
            // nothing.
            for (int i = 0; i <= (lines.Length - 2); i++)
            {
                revenue.WebSearch(lines[i]);
                Console.WriteLine(lines[i] + " is ok");
            }

            //按时间计时--软件启动结束时间
            DateTime endTime = DateTime.Now;
            //获取软件启动时间
            string elapsed = (endTime - startTime).TotalMilliseconds.ToString();
            // Opened in append mode on the same year-month file that financial_ratio writes to, so
            // the timing line comes after the stock lines of this run.
            using (StreamWriter streamWriter = new StreamWriter(Convert.ToString(pricing_year) + "-" + Convert.ToString(pricing_month) + ".txt", true))
            {
                streamWriter.WriteLine("Time: " + elapsed + "ms(毫秒)");
            }
        }
        class monthly_revenue
        {
            /// <summary>
            /// The grid shape: nine values per column and thirteen columns, which gives the 117
            /// cells that parse_table fills.
            /// </summary>
            private static int rowNum = 9;
            private static int columnNum = 13;
            public double[,] allvalue;
            //various item
            public string[] item;
            private string id;
            /// <summary>
            /// Holds the last loaded page text, which WebSearch sets and parse_table reads, so the
            /// two must run in that order.
            /// </summary>
            private string page;
            public monthly_revenue()
            { 
                // Nine labels, one for each row index of allvalue.
                item = new string[rowNum];
                item[0] = "去年同月";
                item[1] = "去年營收";
                item[2] = "去年年增率";
                item[3] = "月份";
                item[4] = "營收";
                item[5] = "年增率";
                item[6] = "累計營收";
                item[7] = "累計年增率";
                item[8] = "";
            }
            public void WebSearch(string id)
            {                                       
                this.id = id;
                
                try
                {                 
                    // A cached page is reused whenever it can be read. Any read failure causes a
                    // fresh download, which then overwrites the cache file when the server answers 200.
                    page = System.IO.File.ReadAllText(@"Revenue\" + this.id + ".xml");
                }
                catch
                {
                    // The third argument to open is false, so send blocks until the response
                    // arrives.
                    IServerXMLHTTPRequest2 xmlHttpRequest = new ServerXMLHTTP60();

                    xmlHttpRequest.open("GET", "https://tw.stock.yahoo.com/d/s/earning_" + this.id + ".html", false, null, null);
                    xmlHttpRequest.send("");

                    // The page is set before the status check, so a body from a non-200 response
                    // is still parsed but is not written to the cache.
                    this.page = Encoding.Default.GetString((byte[])xmlHttpRequest.responseBody);
                    if (xmlHttpRequest.status == 200)
                    {
                        System.IO.Directory.CreateDirectory("Revenue");
                        System.IO.File.WriteAllText(@"Revenue\" + this.id + ".xml", page);
                    }
                }
                // Runs for every id, whether the page came from the cache or the network.
                parse_table();
            }
            private bool parse_table()
            {
                
                // Matches each data cell by its centered "ttt" class and percent width attribute.
                // Each match's text is then located again by IndexOf, starting from the
                // cursor, so repeated identical tags are read in document order.
                string cellTag = @"<td class=""ttt"" align=""center"" width=""([0-9])*%"">";
                string closeTag = @"</td>";
                int cursor = 0;
                int row = 0;
                int column = 0;
                Regex cellRegex = new Regex(cellTag);
                MatchCollection matches = cellRegex.Matches(this.page);
                // A new zero-filled grid is allocated for each stock, so cells without a match
                // stay 0 and no values carry over from the previous id.
                this.allvalue = new double[rowNum, columnNum];
                foreach (Match match in matches)
                {
                    cellTag = match.Value;
                    int firstIndex = page.IndexOf(cellTag);

                    // The first match sets the cursor to the first cell in the page. After that
                    // the cursor is the end of the previous cell, which is always greater than 0,
                    // so this branch runs only once.
                    if (cursor == 0)
                        cursor = firstIndex;

                    int cellStart = page.IndexOf(cellTag, cursor);
                    int cellEnd = page.IndexOf(closeTag, cellStart);
                    string cellText;
                    // For rows 2, 5 and 7, the text is one character shorter, so the last
                    // character before </td> is dropped before conversion.
                    if (row == 2 || row == 5 || row == 7 )
                        cellText = page.Substring(cellStart + cellTag.Length, cellEnd - cellStart - cellTag.Length - 1);
                    else
                        cellText = page.Substring(cellStart + cellTag.Length, cellEnd - cellStart - cellTag.Length);


                    cursor = cellEnd;
                    double value;
                    try
                    {
                        value = Convert.ToDouble(cellText);
                    }
                    catch
                    {
                        // Text that does not convert, including empty text, is stored as 0.
                        value = 0;
                    }
                    this.allvalue[row, column] = value;
                    
                    // Cells fill down a column first: the tenth match goes to [0,1], and the match
                    // for [8,12] ends the loop, so any later matches are ignored.
                    if ((row == 8) && (column == 12))
                        break;                    
                    else if (row == 8)
                    {
                        row = 0;
                        column++;
                    }
                    else
                        row++;
                }
                financial_ratio();
                return true;
            }
            private void financial_ratio()
            {
                //monthly revenue growth
                int minimumGrowth = 20;                

                // The column index is the month itself, so column 0 is never read. Month 1 checks
                // one month, month 2 checks two, and later months check three in a row. For
                // example, pricing_month 5 needs [5,5], [5,4] and [5,3] all at least 20, and [7,5]
                // above 0.
                if (Monthly.pricing_month == 1)
                {
                    if ((this.allvalue[5, Monthly.pricing_month] >= minimumGrowth) && (this.allvalue[7,Monthly.pricing_month]> 0))
                    {
                        using (StreamWriter streamWriter = new StreamWriter(Convert.ToString(Monthly.pricing_year) + "-" + Convert.ToString(Monthly.pricing_month) + ".txt", true))
                        {
                            streamWriter.WriteLine(this.id + " [月營收年成長= " + this.allvalue[5, Monthly.pricing_month] + "%] [累計月營收成長率= " + this.allvalue[7, Monthly.pricing_month] + "%]");
                        }
                    }
                }
                else if (Monthly.pricing_month == 2)
                {
                    if ((this.allvalue[5, Monthly.pricing_month] >= minimumGrowth) && (this.allvalue[5, Monthly.pricing_month - 1] >= minimumGrowth) && (this.allvalue[7, Monthly.pricing_month] > 0))
                    {
                        using (StreamWriter streamWriter = new StreamWriter(Convert.ToString(Monthly.pricing_year) + "-" + Convert.ToString(Monthly.pricing_month) + ".txt", true))
                        {
                            streamWriter.WriteLine(this.id + " [月營收年成長= " + this.allvalue[5, Monthly.pricing_month] + "%] [累計月營收成長率= " + this.allvalue[7, Monthly.pricing_month] + "%]");
                        }
                    }
                }
                else
                {
                    if ((this.allvalue[5, Monthly.pricing_month] >= minimumGrowth) && (this.allvalue[5, Monthly.pricing_month - 1] >= minimumGrowth) && (this.allvalue[5, Monthly.pricing_month - 2] >= minimumGrowth) && (this.allvalue[7, Monthly.pricing_month] > 0))
                    {
                        using (StreamWriter streamWriter = new StreamWriter(Convert.ToString(Monthly.pricing_year) + "-" + Convert.ToString(Monthly.pricing_month) + ".txt", true))
                        {
                            streamWriter.WriteLine(this.id + " [月營收年成長= " + this.allvalue[5, Monthly.pricing_month] + "%] [累計月營收成長率= " + this.allvalue[7, Monthly.pricing_month] + "%]");
                        }
                    }
                }
            }
            /// <summary>
            /// Appends only the current id as a line to the same year-month result file.
            /// </summary>
            private void error_id()
            {
                using (StreamWriter streamWriter = new StreamWriter(Convert.ToString(Monthly.pricing_year) + "-" + Convert.ToString(Monthly.pricing_month) + ".txt" , true))
                {
                    streamWriter.WriteLine(this.id);
                }
            }
        }
    }

}
