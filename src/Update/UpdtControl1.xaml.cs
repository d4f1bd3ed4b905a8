/*
 * Drives the first update screen. Init shows a checking message, GetServerRepoList gathers
 * repository lines from the update service for each product, and SetServerVersion compares the
 * server's version lines with MainWindow's local list. GetServerRepoList also records each
 * product's repository URL in MainWindow.RepoUrl, which later download steps read. Init must run
 * before the other two methods, because both use the MainWindow it stores.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace Update
{
   public partial class UpdtControl1 : UserControl
   {
      private const String verKey = "Version:";
      private MainWindow _mw;
      private const String API_VARIABLE = "FennotraWebApi";

      public UpdtControl1()
      {
         InitializeComponent();
      }

      public void Init(MainWindow mw)
      {
         _mw = mw;
         this.lblText2.Visibility = Visibility.Visible;
         this.lblText2.Content = "Checking for updates...";
         this.lblText3.Visibility = Visibility.Hidden;
      }

      public bool SetServerVersion()
      {
         bool bRet = false;
         this.lblText2.Visibility = Visibility.Hidden;
         this.lblText3.Visibility = Visibility.Visible;
         this.lblText3.Content = "No updates";
         // When the server list is null, the method shows an unavailable message and returns
         // false. The version table replaces 'No updates' only when at least one product differs.
         if (_mw.ServerRepoList == null)
            this.lblText3.Content = "Remote server is not available.";
         else
         {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Local/Server versions:");
            foreach (string verLine in _mw.ServerRepoList.Where(line => line.Contains(verKey)))
            {
               // Splitting on ':' for a line such as 'JB|Version:2.1' gives sLine[0] =
               // 'JB|Version', product 'JB' and server version '2.1'.
               string[] sLine = verLine.Split(':');

               string sProd = sLine[0].Split('|')[0];
               string sServerV = sLine[1];
               string sLocalV = "Unknown";
               // The local line is found by prefix on the same text before the colon. A product
               // missing locally shows 'Unknown', which never equals the server value, so it
               // counts as an update.
               string sLocalLine = _mw.LocalRepoList?.FirstOrDefault(line => line.StartsWith(sLine[0]))?.Trim();
               if (!String.IsNullOrEmpty(sLocalLine))
                 sLocalV = sLocalLine.Split(':')[1];
               if (sServerV == sLocalV)
                  sb.AppendLine(sProd + ": " + sLocalV + " = " + sServerV);
               else
               {
                  sb.AppendLine(sProd + ": " + sLocalV + " ==> " + sServerV);
                  bRet = true;
               }
            }
            if (bRet == true)
               this.lblText3.Content = sb.ToString();
         }
         return bRet;
      }


      public String[] GetServerRepoList(Boolean isWebServerInstalled)
      {
         string sMode = Environment.GetEnvironmentVariable("FennotraRepo");
         String var = Environment.GetEnvironmentVariable(API_VARIABLE);
         // When this environment variable is set and non-empty, it replaces the configured base
         // address of the service.
         String url_to_post = String.IsNullOrEmpty(var) ? Update.Properties.Settings.Default.WEB_API + "/GetAppRepo" : var + "/GetAppRepo";
         var lstKeys = new System.Collections.Generic.List<string> { "JB", "JBScan", "JPdfCr" };
         // The extra key is requested only when the caller reports the web server as not
         // installed.
         if (!isWebServerInstalled)
            lstKeys.Add("WS");

         var lines = new System.Collections.Generic.List<string>();
         foreach (string key in lstKeys)
         {
            // The JSON body carries the product key and the repository mode read from the
            // environment; an unset mode variable leaves the mode empty.
            string args = "{\"app\":\"" + key + "\",\"mode\":\"" + sMode + "\",\"token\":\"YOUR_API_TOKEN\"}";
            // Any failure for one key, whether in the request or the list download, is swallowed.
            // That key then contributes no lines, the remaining keys are still tried, and an empty
            // array comes back when every key fails.
            try
            {
               using (WebClient client = new WebClient())
               {
                  client.Headers[HttpRequestHeader.ContentType] = "application/json";
                  string sUrl = client.UploadString(url_to_post, args);
                  if (!String.IsNullOrEmpty(sUrl))
                  {
                     // The reply is the repository base URL, possibly JSON-quoted, so surrounding
                     // spaces and quotes are stripped before it is stored and used.
                     string url = sUrl.Trim(' ', '"');
                     _mw.RepoUrl[key] = url;
                     var fileLines = client.DownloadString(url + @"/_repository.list").Split('\n');
                     // Splitting on '\n' and then trimming '\r' handles both '\n' and '\r\n' line
                     // endings.
                     for (int i = 0; i < fileLines.Length; i++)
                        fileLines[i] = fileLines[i].Trim(' ', '\r');
                     lines.AddRange(fileLines);
                  }
               }
            }
            catch (Exception)
            {
            }
         }
         return lines?.ToArray();
      }

   }

}
