using Welleria.RightFax;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Configuration;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Globalization;
using System.Threading;

/// <summary>
/// A new instance serves each request, so the underscore fields are refilled by Page_Load every
/// time and keep nothing between postbacks; only client is shared.
/// </summary>
public class Default : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
{
    protected Label Step1;
    protected Label Step1Tag;
    protected Label Step1Title;
    protected Label Step1Desc;
    protected Label BrowseBtn;
    protected HtmlInputFile oFile;
    protected Label Step2;
    protected Label Step2Tag;
    protected Label Step2ContactTitle;
    protected TextBox FromEmail;
    protected Label Step2ContactTag;
    protected Label Step2MsgTitle;
    protected TextBox oMsg;
    protected Label Step2MsgTag;
    protected Label Step3;
    protected Label Step3Tag;
    protected Label lblError;
    protected HtmlGenericControl divError;
    protected Button btnUpload;
    protected HtmlGenericControl divForm;
    protected Label Step4;
    protected Label Step4Tag;
    protected Label Step4ConfirmMsg;
    protected Label lblUploadResult;
    protected Label lblRefID;
    protected Panel frmConfirmation;
    protected Label Step4AnotherMsg;
    protected Button NewRequest;
    protected Label lblReqHeaders;
    protected Panel frmHeaders;
    protected HtmlGenericControl divConfirm;

    protected string _baseDir = null;
    protected string _fileTypes = null;
    protected string _dropDir = null;
    protected string _rfCoverTpl = null;
    protected string _rfToFaxNo = null;
    protected string _userID = null;
    protected string _userName = null;
    protected long _maxFileSize = 0;
    protected int _maxFiles = 0;
    private static HttpClient client = null;

    /// <summary>
    /// Sets the page culture to the language chosen in lstLocal.
    /// </summary>
    protected override void InitializeCulture()
    {
        // InitializeCulture runs before controls load their posted values, so the language list is
        // read from the raw form by its posted name. An unknown culture name throws
        // CultureNotFoundException.
        if (Request.Form["ctl00$lstLocal"] != null)
        {
            String selectedLanguage = Request.Form["ctl00$lstLocal"];
            UICulture = selectedLanguage;
            Culture = selectedLanguage;
            // CreateSpecificCulture turns a neutral name such as "es" into a specific culture,
            // which number and date formatting needs.
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(selectedLanguage);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(selectedLanguage);
        }
        base.InitializeCulture();
    }

    /// <summary>
    /// Page Load: Gather all the config values, create the HTTP client object. 
    /// Core config data for the API interface is included here.  
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    protected void Page_Load(object sender, EventArgs e)
    {
        System.Collections.Specialized.NameValueCollection appSettings = WebConfigurationManager.AppSettings;
        // BaseDir is joined to the year and month folders by plain concatenation, so it must end
        // with a backslash.
        _baseDir = String.IsNullOrEmpty(appSettings["BaseDir"]) ? @"C:\TEMP\" : appSettings["BaseDir"];
        _fileTypes = String.IsNullOrEmpty(appSettings["AcceptedFileTypes"]) ? "" : appSettings["AcceptedFileTypes"].ToLower();
        _dropDir = String.IsNullOrEmpty(appSettings["MsgDropDir"]) ? _baseDir + @"DROP\" : appSettings["MsgDropDir"].ToLower();
        string varAPIURL = String.IsNullOrEmpty(appSettings["RightFaxAPIBaseURL"]) ? @"http://127.0.0.1/RightFax/" : appSettings["RightFaxAPIBaseURL"];
        // Sent as HTTP Basic credentials, so the value has the form name:password.
        string varSender = String.IsNullOrEmpty(appSettings["RightFaxSenderCredentials"]) ? @"DEFAULT:" : appSettings["RightFaxSenderCredentials"];
        _rfCoverTpl = String.IsNullOrEmpty(appSettings["CoverPageTemplate"]) ? @"^000000D.pcl" : appSettings["CoverPageTemplate"];
        _rfToFaxNo = String.IsNullOrEmpty(appSettings["ToFaxNumber"]) ? "100" : appSettings["ToFaxNumber"];
        // MaxFileSize is in bytes and compared with each file's ContentLength. A value that is not
        // a number makes Parse throw on every request, as for MaxFiles.
        _maxFileSize = String.IsNullOrEmpty(appSettings["MaxFileSize"]) ? 1024000 : long.Parse(appSettings["MaxFileSize"]);
        _maxFiles =String.IsNullOrEmpty(appSettings["MaxFiles"]) ? 1024000 : int.Parse(appSettings["MaxFiles"]);

        // Setup the HTTP connection once per app.  Saves time on all calls.
        if (client == null)
        {
            client = new HttpClient();
            client.BaseAddress = new Uri(varAPIURL);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.Add("User-Agent", "RX Upload");
            byte[] cred = System.Text.Encoding.ASCII.GetBytes(varSender);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(cred));
        }

        // Step1Desc is a format string whose {0} receives MaxFiles; a missing resource makes
        // ToString throw.
        Step1Desc.Text = String.Format(GetGlobalResourceObject("LocalizedText", "Step1Desc").ToString(), _maxFiles);


    }


    /// <summary>
    /// Main Function - uploads files from the client to our server.  
    /// We then make sure they are file types and directories that we want.
    /// Finally, build a RF API Attachment (not via the File handling API, different!) 
    /// and set up the job w/ a generic file name (for tracking for now) and send it to the API.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    protected void btnUpload_Click(object sender, EventArgs e)
    {
        string uploadedFilesString = "";
        int uploadedFilesCount = 0;
        bool fileSaveFlag = true;

        // The user ID is not kept between requests, so each click asks the API again. If that
        // fails, _userID stays null and the attachment posts carry an empty userID.
        if (_userID == null)
            loadRFUserID();

        String targetDir = _baseDir;
        // Local time picks the folder, e.g. BaseDir + "<year>\MAR\" in March; the invariant
        // culture keeps the month name in English whatever the page culture.
        DateTime currentDT = DateTime.Now;

        string emailAddress = FromEmail.Text;
        // PostedFile is the first file part; its extension only names the clash probe below.
        // Path.GetFileName drops any client folder path sent with the name.
        String varFileName = oFile.PostedFile.FileName;
        varFileName = Path.GetFileName(varFileName);
        String varFileExt = Path.GetExtension(varFileName).ToLower();

        // Determine the target directory.
        targetDir += currentDT.Year.ToString() + @"\" + currentDT.ToString("MMM", CultureInfo.InvariantCulture).ToUpper() + @"\";

        // Grab the file collection to scan through
        HttpFileCollection fileCollection = Request.Files;

        // Count includes parts without a file name, such as the empty part a browser sends when
        // nothing is chosen.
        if (fileCollection.Count <= _maxFiles)
        {

            // Try and create the target dir -- might be faster to just do it--may or may not exist in the 1st place
            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }
            // Make a unique name for the submission - works to 0.5ms -- better for upload tracking.
            String uniqueTag = DateTime.UtcNow.Ticks.ToString();
            // The tag becomes the reference number shown to the user and the prefix of every file
            // of this submission; only this "_0" name is checked for a clash.
            string filePath = targetDir + uniqueTag + "_0" + varFileExt;

            // This will check, and try to make new names if it exists.  
            // This is just a reset.  If we can pull 10 tries at 0.5 ms apart we don't need it!
            int tryCount = 10;
            while (File.Exists(filePath) && tryCount > 0)
            {
                tryCount--;
                // A retried tag carries "_1", which then appears in every file and receipt name of
                // the submission.
                uniqueTag = DateTime.UtcNow.Ticks.ToString() + "_1";
                filePath = targetDir + uniqueTag + varFileExt;
            }
            if (tryCount == 0)
            {
                showErrorDiv("web-icon reset exclamation", " " + GetGlobalResourceObject("LocalizedText", "ErrGenUpload").ToString());
            }
            else
            {
                //Throw a screen error if any are too large or are incorrect types.
                for (int index = 0; index < fileCollection.Count; index++)
                {
                    varFileName = fileCollection[index].FileName;
                    varFileName = Path.GetFileName(varFileName);
                    varFileExt = Path.GetExtension(varFileName).ToLower();

                    // An empty name is the no-file part and passes. AcceptedFileTypes is a comma
                    // list of extensions without dots or spaces, compared in lower case: "rx.PDF"
                    // matches "pdf". With an empty setting only names without an extension pass.
                    if (varFileName.Length == 0 || _fileTypes.Split(',').Contains(varFileExt.Trim('.')))
                    {
                        // The limit is inclusive: a file of exactly MaxFileSize bytes passes.
                        if (fileCollection[index].ContentLength > _maxFileSize)
                        {
                            // Messages for all failing files collect here, so one post reports
                            // every bad file; "</br>" is rendered as HTML by showErrorDiv.
                            uploadedFilesString += "'" + varFileName + "' " + GetGlobalResourceObject("LocalizedText", "ErrFileSize").ToString() + "</br>";
                            fileSaveFlag = false;
                        }
                    }
                    else
                    {
                        uploadedFilesString += "'" + varFileName + "' " + GetGlobalResourceObject("LocalizedText", "ErrFileType").ToString() + "</br>";
                        fileSaveFlag = false;
                    }

                }
                //Go do the upload and submit to the API if we still have no errors.
                if (fileSaveFlag)
                {
                    // Any failure in this block, such as an upload or send error, is shown and
                    // logged to a "_0.err" receipt.
                    try
                    {
                        SendRequest job = new SendRequest();
                        Tags tags = new Tags();
                        tags.Notes = oMsg.Text;  // Front Comments
                        tags.FromName = FromEmail.Text;
                        Recipient varTO = new Recipient();
                        varTO.Name = "CPR Inbound RXUpload";
                        varTO.Destination = _rfToFaxNo;
                        job.Tags = tags;
                        job.Resolution = "FINE";
                        job.Recipients = new System.Collections.Generic.List<Recipient>();
                        job.Recipients.Add(varTO);
                        job.CoversheetTemplateId = _rfCoverTpl; // Permit this to be specified in the web.config.
                        job.AttachmentUrls = new System.Collections.Generic.List<string>();

                        // Upload each attachment, then add it to the job once it's up there.
                        for (int index = 0; index < fileCollection.Count; index++)
                        {
                            HttpPostedFile file = fileCollection[index];
                            // Skips the no-file part and zero-byte files, so numbering counts only
                            // files with content.
                            if (file.ContentLength > 0) // we know we have one, but just in case.
                            {
                                varFileName = Path.GetFileName(file.FileName);
                                varFileExt = Path.GetExtension(varFileName).ToLower();
                                uploadedFilesCount += 1;
                                // Files are numbered from 1 in post order, e.g. <tag>_1.pdf,
                                // <tag>_2.png; "_0" is left for the receipt. The copy on disk is
                                // what UploadAttachment sends.
                                filePath = targetDir + uniqueTag + "_" + uploadedFilesCount.ToString() + varFileExt;
                                file.SaveAs(filePath);
                                // Each upload returns the attachment URL; a failed upload throws,
                                // and files already saved stay on disk.
                                job.AttachmentUrls.Add(UploadAttachment(filePath));
                            }
                        }
                        // If we got neither files nor a message, show an error.
                        if (uploadedFilesCount == 0 && oMsg.Text.Length == 0)
                        {
                            // Checked after the loop because only it knows whether any file had
                            // content; returning here writes no receipt and sends nothing.
                            showErrorDiv("web-icon reset exclamation", GetGlobalResourceObject("LocalizedText", "ErrNoContent").ToString());
                            return;
                        }

                        // The tracking log is always the last attachment, after the files.
                        job.AttachmentUrls.Add(UploadTrackingLog(uniqueTag, uploadedFilesCount));

                        string result = sendFax(job);

                        // The ".done" receipt is written only after sendFax returned.
                        saveTrackingReceipt(targetDir + uniqueTag + "_0.done", uploadedFilesCount, oMsg.Text.Length, result);

                        // The tag is the visible reference number; the send result and user ID go
                        // into an HTML comment. The tests read the number from this exact markup.
                        lblRefID.Text = " <p class='lead text-center'>" + uniqueTag + "</p><!--" + result + ":" + _userID + " -->";   //Still a nice place to leave a dealy message for tracking...
                        divForm.Visible = false;
                        divConfirm.Visible = true;
                    }
                    catch (Exception ex)
                    {
                        showErrorDiv("web-icon reset error", GetGlobalResourceObject("LocalizedText", "ErrGenError").ToString() + "<!--" + ex.ToString() + " -->");
                        saveTrackingReceipt(targetDir + uniqueTag + "_0.err", uploadedFilesCount, oMsg.Text.Length, ex.ToString());
                    }
                } else { showErrorDiv("web-icon reset exclamation", uploadedFilesString); }
            }
        } else
        {
            showErrorDiv("web-icon reset exclamation", String.Format( GetGlobalResourceObject("LocalizedText", "ErrFileCount").ToString(), _maxFiles ));
        }
    }


    /// <summary>
    /// Error Div for the upload screen.
    /// </summary>
    private void showErrorDiv(string icon, string errorString)
    {
        // errorString is placed as HTML, so callers may pass markup such as "</br>"; icon is a
        // list of CSS class names.
        lblError.Text = "<span class='errortext'><span class='"+icon+"'></span> " + errorString + "</span>";
        divError.Visible = true;
    }

    /// <summary>
    /// Creates a message receipt in the basedir directory, for tracking purposes if all else fails.
    /// </summary>
    private bool saveTrackingReceipt(String filename, int fileCount, int msgSize, String msg)
    {
        // CreateText replaces a file of the same name. Exceptions reach the caller; the method
        // never returns false.
        StreamWriter tw = File.CreateText(filename);
        tw.WriteLine("RXUpload Receipt");
        tw.WriteLine("Upload Count: " + fileCount.ToString());
        tw.WriteLine("Message Size: " + msgSize.ToString());
        tw.WriteLine(msg);
        tw.WriteLine("------------------");
        // Request headers without cookies and authorization, one per line.
        tw.WriteLine(ClientHeaders(System.Environment.NewLine));
        tw.Flush();
        tw.Close();
        return true;
    }
    /// <summary>
    /// Creates a file entry in RF as text, same concept as above for regular users.
    /// </summary>
    private String UploadTrackingLog(string refNo, int fileCount)
    {
        using (var content = new MultipartFormDataContent())
        {
            try
            {
                // Lines end in "\n\r", LF then CR.
                string varFile = "RX Upload Tracking Data --- For Internal IT/CIS Use Only\n\r";
                varFile += "Ref #:  " + refNo + "\n\r";
                varFile += "File Count: " + fileCount.ToString() + "\n\r";
                varFile += "----------------------------------\n\r";
                varFile += ClientHeaders("\n\r");

                var streamContent = new StringContent(varFile);
                // The name <tag>.txt ties the tracking log to the reference number.
                streamContent.Headers.Add("Content-Disposition", "form-data; name=\"file\"; filename=\"" + refNo + ".txt\"");
                content.Add(streamContent, "text");


                // Blocks on .Result. The Location header of the reply is the attachment URL the
                // send job refers to; GetValues throws if it is absent.
                var result = client.PostAsync("API/Attachments?userID=" + _userID, content).Result;
                if (result.IsSuccessStatusCode)
                    return result.Headers.GetValues("Location").First();
                else
                    throw new Exception("Error 100");
            }
            finally
            {
                if (content != null) content.Dispose();
            }
        }
    }

    /// <summary>
    /// Attaches a file to the submission for RightFax.
    /// </summary>
    private String UploadAttachment(String uploadedFileUri)
    {
        using (var content = new MultipartFormDataContent())
        {
            try
            {
                var fileName = Path.GetFileName(uploadedFileUri);
                var fileStream = File.OpenRead(uploadedFileUri);
                var streamContent = new StreamContent(fileStream);
                streamContent.Headers.Add("Content-Type", "application/octet-stream");
                streamContent.Headers.Add("Content-Disposition", "form-data; name=\"file\"; filename=\"" + fileName + "\"");
                content.Add(streamContent, "file", fileName);


                // A non-success status throws "Error 101", which btnUpload_Click reports as a
                // general error.
                var result = client.PostAsync("API/Attachments?userID=" + _userID, content).Result;
                if (result.IsSuccessStatusCode)
                    return result.Headers.GetValues("Location").First();
                else
                    throw new Exception("Error 101");
            }
            finally
            {
                if (content != null) content.Dispose();
            }
        }
    }

    /// <summary>
    /// Pulls the fax send permitted account userID here.
    /// </summary>
    protected bool loadRFUserID()
    {
        try
        {
            // The reply names the account whose user ID goes on every attachment post.
            var response = client.GetAsync("API").Result;
            if (response.IsSuccessStatusCode)
            {
                RootObject jobj = response.Content.ReadAsAsync<RootObject>().Result;
                _userID = jobj.Account.UserId;
                _userName = jobj.User.DisplayName;
                return true;
            }
            else
            {
                _userID = null;
                _userName = null;
                return false;
            }
        }
        catch (Exception)
        {
            // Any failure, including a reply without Account or User, resets both fields and
            // returns false; btnUpload_Click ignores the result.
            _userID = null;
            _userName = null;
            return false;
        }
    }

    [Obsolete("getRFUserID is deprecated, please use loadRFUserID() instead.", false)]
    protected String getRFUserID()
    {
        var response = client.GetAsync("API").Result;
        if (response.IsSuccessStatusCode)
        {
            RootObject jobj = response.Content.ReadAsAsync<RootObject>().Result;
            return jobj.Account.UserId;
        }
        else
        {
            return response.ToString();
        }
    }

    /// <summary>
    /// Creates a RightFax SendJob and sets the proper object values and types.
    /// Everything needed by the API Send function is added here.  For now, the calling function sets the coversheet.
    /// </summary>
    protected String sendFax(SendRequest job)
    {
        string returnVal = null;

        try
        {
            var response = client.PostAsJsonAsync("api/sendjobs", job).Result;
            if (response.IsSuccessStatusCode)
            {
                SendResponse sendJob = response.Content.ReadAsAsync<SendResponse>().Result;
                // Gives "<Status> at <CreateTime>", which goes into the receipt and the
                // confirmation comment.
                returnVal = sendJob.Status + " at " + sendJob.CreateTime;
            }
            else
            {
                // Only InvalidCastException becomes a return value; this exception and network
                // failures propagate to btnUpload_Click.
                throw new Exception("Error 200-" + response.StatusCode);
            }
        }
        catch (InvalidCastException ex)
        {
            returnVal = ex.Message;
        }
        return returnVal;
    }
    /// <summary>
    /// Captures http client headers and URI for replay in the tracking email if used, or if no attachments made.
    /// </summary>
    /// <returns></returns>
    protected String ClientHeaders(String delimeter)
    {
        string returnVal = "";
        System.Collections.Specialized.NameValueCollection hdr = Request.ServerVariables;
        for (int i = 0; i < hdr.Count; i++)
        {
            String key = hdr.GetKey(i);
            String value = hdr.Get(i);
            // Cookies and authorization are left out of the text, which ends up in receipt files
            // and in the faxed tracking log.
            if (key == "HTTP_COOKIE" || key == "HTTP_AUTHORIZATION")
                continue;
            // Only HTTP_ and REMOTE_ variables are kept; each entry ends with delimeter.
            if ((key.StartsWith("HTTP_")) | (key.StartsWith("REMOTE_")))
            {
                returnVal = returnVal + key + "=" + value + delimeter;
            }
        }
        return returnVal;
    }

    /// <summary>
    /// Start over.
    /// </summary>
    protected void NewRequest_Click(object sender, EventArgs e)
    {
        // Only resets the form; files and receipts of the previous submission stay.
        lblError.Text = null;
        FromEmail.Text = null;
        oMsg.Text = null;
        divForm.Visible = true;
        divConfirm.Visible = false;
        divError.Visible = false;
    }

}
