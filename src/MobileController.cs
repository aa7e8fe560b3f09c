/*
 * Runs a Web API controller that a mobile client calls to read and write vehicles, inspections and
 * a user's password, working through the DbFile helper and SqlClient. Nearly every handler takes
 * the same path. It reads credentials from the bound request object and calls
 * DbFile.VerifyAccount, continuing only when that returns Status -1. It then runs its queries and
 * packs the outcome into a Result, with Status 1 for success and 0 for failure. Read handlers
 * build SQL from SqlText-escaped values and return tables as JSON strings, while the two
 * inspection writers open their own connection and transaction so that master, detail and log
 * inserts commit together.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Web;
using System.Web.Http;

namespace MobileServices.Controllers
{
    /// <summary>
    /// Web API creates a controller instance per request by default, so the instance fields below
    /// are not shared between calls.
    /// </summary>
    public class MobileController : ApiController
    {
        /// <summary>
        /// Only UpdatePassword compares a request key against this value directly, through
        /// this.app_key, because its local of the same name hides the field. The other handlers
        /// pass the posted key to DbFile.VerifyAccount instead.
        /// </summary>
        string app_key = "YOUR_APP_KEY";

        DataTable dt = null;

        /// <summary>
        /// Escapes a value for use inside a single-quoted SQL literal by doubling each apostrophe,
        /// so it's becomes it''s. A null becomes the empty string, so a missing field is compared
        /// as '' rather than throwing. Callers must still write the surrounding quotes themselves.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Resolves the image folder for a vehicle code and returns it only when it lies strictly
        /// inside the VehicleImages base folder; otherwise it returns null. With a base of
        /// C:\site\Images\VehicleImages\, id 12 gives C:\site\Images\VehicleImages\12 and passes.
        /// An empty or null id resolves to the base itself and fails the length test. An id of ..
        /// resolves to C:\site\Images\ and fails the prefix test.
        /// </summary>
        private static string VehicleImageDirectory(string id)
        {
            string baseDirectory = Path.GetFullPath(System.Web.Hosting.HostingEnvironment.MapPath("~/Images/VehicleImages/"));
            // Without the trailing separator, a sibling folder such as VehicleImages2 would also
            // start with the base string and pass the prefix test.
            if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseDirectory += Path.DirectorySeparatorChar;
            // GetFullPath collapses . and .. segments, so the check below sees the real target. If
            // id is itself a rooted path, Path.Combine returns it unchanged and the same check
            // decides.
            string directory = Path.GetFullPath(Path.Combine(baseDirectory, id ?? ""));
            if (directory.Length > baseDirectory.Length && directory.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                return directory;
            return null;
        }

        /// <summary>
        /// Liveness probe that needs no database or credentials and always returns Hello.
        /// </summary>
        [Route("api/Mobile/Test")]
        [HttpGet]
        public string Test()
        {
            return "Hello";
        }

        [Route("api/Mobile/TestDb")]
        [HttpGet]
        public string TestDb()
        {
            string status = "";
            // Any exception, including a failed connection, leaves status as the empty string, so
            // callers get "" instead of an error.
            try
            {
                string query = " select * from excep ";
                status = DbFile.IList_GetTable_Json(query);
            }
            catch (Exception ex) { }
            return status;
        }

        /// <summary>
        /// [FromBody] makes Web API read the string from the request body rather than the URL, and
        /// the value is echoed back unchanged.
        /// </summary>
        [HttpPost]
        public string Post([FromBody]string obj)
        {
            return obj;
        }

        #region General
        /// <summary>
        /// Changes a user's password after three gates. The request key must equal app_key, or the
        /// reply is Status 404. DbFile.VerifyAccount must return Status -1. The stored password,
        /// passed through PasswordHashing.Decrypt, must equal pass_old. Success reports Status 1
        /// with the shared insert message.
        /// </summary>
        [Route("api/Mobile/UpdatePassword")]
        [HttpPost]
        public Result UpdatePassword(UpdatePassword json)
        {
            Result r = new Result();
            try
            {
                string app_key = json.app_key;
                string user_id = json.user_id;
                string new_pass = json.pass_new;
                string old_pass = json.pass_old;

                // Trim tolerates padding around the posted key, but the comparison itself is
                // case-sensitive. A null key throws here and ends in the catch below.
                if (app_key.Trim() != this.app_key)
                {
                    r.Status = 404;
                    r.Message = "App Key Mismatched";
                    return r;
                }

                // VerifyAccount signals a passed check with Status -1. Any other Result it
                // produces is returned to the client as is.
                r = DbFile.VerifyAccount(r, app_key, user_id, json.token);
                if (r.Status != -1)
                    return r;

                // An empty or whitespace stored value gets the same reply as a wrong old password.
                // A null result would throw at Trim and land in the catch instead.
                string old_pass_db = DbFile.IList_ExecuteScalerValue_String("select USERS_PASS from [USERS] where USERS='" + SqlText(user_id) + "'");
                if (old_pass_db.Trim() == string.Empty)
                {
                    r.Status = 0;
                    r.Message = "Old Password Not Matched";
                    return r;
                }

                // string.Equals is ordinal and case-sensitive, so pass_old must match the
                // decrypted value exactly.
                if (!PasswordHashing.Decrypt(old_pass_db).Equals(old_pass))
                {
                    r.Status = 0;
                    r.Message = "Old Password Not Matched";
                    return r;
                }

                string new_pass_encrypt = PasswordHashing.Encrypt(new_pass);
                // The encrypted value goes through the same SqlText escaping. If 0 rows are
                // affected because no USERS row matched, the reply is Status 0.
                int result = DbFile.IList_execute("Update USERS set USERS_PASS='" + SqlText(new_pass_encrypt) + "' where USERS='" + SqlText(user_id) + "'");
                if (result > 0)
                {
                    r.Status = 1;
                    r.Message = "Record Inserted Successfully!!";
                    r.Response = "";

                }
                else
                {
                    r.Status = 0;
                    r.Message = "Password Updated Failed";
                    r.Response = "";
                }

            }
            catch (Exception ex)
            {
                r.Status = 0;
                r.Message = "Password Updated Failed";
                r.Response = "";
            }

            return r;
        }
        #endregion General

        #region Vehicle
        /// <summary>
        /// Returns every distinct vin in the vehicle table in ascending order, as one JSON string
        /// in Response. If anything throws, Status is 0 and Message carries the exception text.
        /// </summary>
        [Route("api/Mobile/GetVinNumber")]
        [HttpPost]
        public Result GetVinNumber(UsersInfo json)
        {
            Result r = new Result();
            try
            {
                string app_key = json.app_key;
                string token = json.token;
                string user_id = json.user_id;

                // Same gate as in every handler: only Status -1 from VerifyAccount lets the
                // request continue, and any other Result goes back unchanged.
                r = DbFile.VerifyAccount(r, app_key, user_id, token);
                if (r.Status != -1)
                    return r;

                string query = " select distinct vin from vehicle order by vin ";
                string json_table = DbFile.IList_GetTable_Json(query);

                r.Status = 1;
                r.Message = "Record Fetched Successfully!!";
                r.Response = json_table;

            }
            catch (Exception e)
            {
                r.Status = 0;
                r.Message = e.Message;
            }
            return r;
        }

        /// <summary>
        /// Returns all columns of the vehicles whose vin equals the posted value exactly. The
        /// stored vin is not trimmed here, unlike in the duplicate checks of AddVehicle and
        /// UpdateVehicle.
        /// </summary>
        [Route("api/Mobile/GetVehicle")]
        [HttpPost]
        public Result GetVehicle(GetVehicleInfo json)
        {
            Result r = new Result();
            try
            {
                string app_key = json.app_key;
                string token = json.token;
                string user_id = json.user_id;
                string vin = json.vin;

                r = DbFile.VerifyAccount(r, app_key, user_id, token);
                if (r.Status != -1)
                    return r;

                string query = " select * from vehicle where vin='" + SqlText(vin) + "'";
                string json_table = DbFile.IList_GetTable_Json(query);

                r.Status = 1;
                r.Message = "Record Fetched Successfully!!";
                r.Response = json_table;

            }
            catch (Exception e)
            {
                r.Status = 0;
                r.Message = e.Message;
            }
            return r;
        }

        /// <summary>
        /// Returns the vehicle rows plus the inspection history for that chassis number. The client
        /// parses Response once for the wrapper object and again for each table string inside it.
        /// </summary>
        [Route("api/Mobile/GetVehicleInfo")]
        [HttpPost]
        public Result GetVehicleInfo(GetVehicleInfo json)
        {
            Result r = new Result();
            try
            {
                string app_key = json.app_key;
                string token = json.token;
                string user_id = json.user_id;
                string vin = json.vin;

                r = DbFile.VerifyAccount(r, app_key, user_id, token);
                if (r.Status != -1)
                    return r;

                string query = " select * from vehicle where vin='" + SqlText(vin) + "'";
                string json_table = DbFile.IList_GetTable_Json(query);

                // Produces one row per inspection of this chassis number, newest id first. Parts
                // sums the ordered quantities and is NULL when an inspection has no detail rows.
                // Stats is the invoice number, or -1 when no invoice exists, and Invoice_Amt falls
                // back to 0. Because the invoice columns are in the GROUP BY, an inspection with
                // invoices 501 and 502 yields two rows, each carrying the full parts sum.
                query = " select insp.id,insp.vno,insp.ins_date,cast(sum(od.qty) as int)  as Parts,  ISNULL(inv.invoice_no,-1) as Stats,inv.clkdate ,ISNULL(inv.amtnet,0) as Invoice_Amt from inspection_master insp  left join Inspection_Order_Detail od on od.inspection_id = insp.id  left join Inspection_Invoice_Master inv on inv.inspection_id = insp.id  where LTRIM(RTRIM(insp.chasis_no)) = '" + SqlText(vin) + "'  group by insp.id,insp.vno,insp.ins_date,insp.balance,inv.invoice_no,inv.clkdate,inv.amtnet  order by insp.id desc";
                string json_history_table = DbFile.IList_GetTable_Json(query);

                // The client reads the property names json_vehicle and json_history. Their values
                // are already JSON text, so they serialize as quoted strings rather than nested
                // arrays.
                var obj = new { json_vehicle = json_table, json_history = json_history_table };
                string json_final = Newtonsoft.Json.JsonConvert.SerializeObject(obj);

                r.Status = 1;
                r.Message = "Record Fetched Successfully!!";
                r.Response = json_final;

            }
            catch (Exception e)
            {
                r.Status = 0;
                r.Message = e.Message;
            }
            return r;
        }

        /// <summary>
        /// Creates a vehicle with the next code, saves its picture as main.jpg in a folder named
        /// after that code, then inserts the row and returns it. The picture is written before the
        /// insert, so a failed insert leaves the folder and file on disk. A duplicate vin is
        /// reported with Status -1, the same number VerifyAccount uses for a pass, so clients tell
        /// the two apart by Message.
        /// </summary>
        [Route("api/Mobile/AddVehicle")]
        [HttpPost]
        public Result AddVehicle(AddVehicle json)
        {
            Result r = new Result();
            try
            {
                string app_key = json.app_key;
                string token = json.token;
                string user_id = json.user_id;
                string image = "main.jpg";
                string directory = "";

                r = DbFile.VerifyAccount(r, app_key, user_id, token);
                if (r.Status != -1)
                    return r;

                int status = 0;

                // Both the stored and the posted vin are trimmed, so ' ABC123 ' collides with
                // 'ABC123'. A null vin throws here and is reported through the catch.
                int code = DbFile.IList_ExecuteScalerValue("select code from vehicle where LTRIM(RTRIM(vin))='" + SqlText(json.vin.Trim()) + "'");
                if (code > 0)
                {
                    r.Status = -1;
                    r.Message = "Vin Number Already Exist";
                    return r;
                }

                // The new code is the current highest code plus one, so a highest code of 118
                // gives 119. The same number names the image folder below.
                int code_max = DbFile.IList_ExecuteScalerValue("Select top 1 code from vehicle order by code desc ") + 1;
                string query = "Insert into vehicle(code,vin,maker,model,colour,mileage,fuel_type,years,engno,regno,edate,img,name,phone,mobile,addres) " +
                                "values(" + code_max + ",'" + SqlText(json.vin) + "','" + SqlText(json.maker) + "','" + SqlText(json.model) + "','" + SqlText(json.colour) + "'," +
                                "'" + SqlText(json.mileage) + "','" + SqlText(json.fuel_type) + "','" + SqlText(json.years) + "','" + SqlText(json.engno) + "','" + SqlText(json.regno) + "'" +
                                ",'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + image + "','" + SqlText(json.name) + "'," +
                                "'" + SqlText(json.phone) + "','" + SqlText(json.mobile) + "','" + SqlText(json.address) + "');";

                // MapPath turns the virtual folder into a physical path. An existing folder for
                // this code is reused, and main.jpg in it is overwritten.
                directory = System.Web.Hosting.HostingEnvironment.MapPath("~/Images/VehicleImages/" + code_max);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                string path = Path.Combine(directory, image);

                // Strips a data URL header, so 'data:image/png;base64,AAAA' becomes 'AAAA', while
                // plain base64 passes through unchanged. A null image throws at Contains and
                // surfaces as Status 0 with the exception message.
                if (json.image.Contains("data:image"))
                {
                    json.image = json.image.Substring(json.image.LastIndexOf(',') + 1);
                }

                // Invalid base64 throws FormatException here, before anything is inserted.
                // Image.FromStream throws for bytes that are not a picture. The decoded image is
                // re-encoded as JPEG whatever its source format.
                byte[] imgByte = Convert.FromBase64String(json.image);
                using (MemoryStream ms = new MemoryStream(imgByte, 0, imgByte.Length))
                {
                    // The stream wraps imgByte itself, so this Write copies the array onto itself
                    // and only moves the position to the end.
                    ms.Write(imgByte, 0, imgByte.Length);
                    using (Image img = Image.FromStream(ms, true))
                    {
                        img.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }
                }

                // The insert runs only after the image has been saved; any exception before this
                // point skips it.
                status = DbFile.IList_execute(query);

                if (status > 0)
                {
                    // Reads the row back by the posted, untrimmed vin, so the reply includes the
                    // assigned code and edate.
                    string q = " select * from vehicle where vin='" + SqlText(json.vin) + "'";
                    string json_table = DbFile.IList_GetTable_Json(q);

                    r.Status = 1;
                    r.Message = "Record Inserted Successfully!!";
                    r.Response = json_table;
                }
                else
                {
                    r.Status = 0;
                    r.Message = "Record Inserted Failed!!";
                }

            }
            catch (Exception e)
            {
                r.Status = 0;
                r.Message = e.Message;
            }
            return r;
        }

        /// <summary>
        /// Updates the vehicle whose code equals id and replaces its main.jpg. It uses the same
        /// request shape as AddVehicle but leaves name, phone, mobile, address and edate unchanged.
        /// Replies reuse AddVehicle's message texts, including on success.
        /// </summary>
        [Route("api/Mobile/UpdateVehicle")]
        [HttpPost]
        public Result UpdateVehicle(AddVehicle json)
        {
            Result r = new Result();
            try
            {
                string app_key = json.app_key;
                string token = json.token;
                string user_id = json.user_id;
                string image = "main.jpg";
                string directory = "";

                r = DbFile.VerifyAccount(r, app_key, user_id, token);
                if (r.Status != -1)
                    return r;


                int status = 0;

                // The vehicle's own code is excluded, so resubmitting the same vin for code 7
                // passes, while a vin already used by code 9 returns Status -1.
                int code = DbFile.IList_ExecuteScalerValue("select code from vehicle where LTRIM(RTRIM(vin))='" + SqlText(json.vin.Trim()) + "' and code!='" + SqlText(json.id) + "'");
                if (code > 0)
                {
                    r.Status = -1;
                    r.Message = "Vin Number Already Exist";
                    return r;
                }

                // Only an id that resolves to a subfolder of VehicleImages is accepted. An empty
                // id, or one that leaves the base, stops the handler with Status 0 before any file
                // or row is touched.
                directory = VehicleImageDirectory(json.id);
                if (directory == null)
                {
                    r.Status = 0;
                    r.Message = "Record Inserted Failed!!";
                    return r;
                }
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                string path = Path.Combine(directory, image);
                // Uses the same data URL handling as AddVehicle. The file is overwritten before
                // the row is updated, so a failed update still leaves the new picture in place.
                if (json.image.Contains("data:image"))
                {
                    json.image = json.image.Substring(json.image.LastIndexOf(',') + 1);
                }
                byte[] imgByte = Convert.FromBase64String(json.image);
                using (MemoryStream ms = new MemoryStream(imgByte, 0, imgByte.Length))
                {
                    ms.Write(imgByte, 0, imgByte.Length);
                    using (Image img = Image.FromStream(ms, true))
                    {
                        img.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }
                }


                // Matches by the code taken from id. If no such code exists, 0 rows are updated
                // and the reply is Status 0, although the image has already been saved.
                string query = " Update vehicle set vin='" + SqlText(json.vin) + "',maker='" + SqlText(json.maker) + "',model='" + SqlText(json.model) + "',colour='" + SqlText(json.colour) + "', mileage='" + SqlText(json.mileage) + "',fuel_type='" + SqlText(json.fuel_type) + "', years='" + SqlText(json.years) + "',engno='" + SqlText(json.engno) + "',regno='" + SqlText(json.regno) + "', img='" + image + "' where code='" + SqlText(json.id) + "'";

                status = DbFile.IList_execute(query);

                if (status > 0)
                {
                    string q = " select * from vehicle where vin='" + SqlText(json.vin) + "'";
                    string json_table = DbFile.IList_GetTable_Json(q);

                    r.Status = 1;
                    r.Message = "Record Inserted Successfully!!";
                    r.Response = json_table;
                }
                else
                {
                    r.Status = 0;
                    r.Message = "Record Inserted Failed!!";
                }

            }
            catch (Exception e)
            {
                r.Status = 0;
                r.Message = e.Message;
            }
            return r;
        }

        #endregion Vehicle

        #region Inspection Job
        /// <summary>
        /// Returns the vehicle for vin plus the job card lines of one inspection, either all of
        /// them or one category's, as two JSON strings in a wrapper object.
        /// </summary>
        [Route("api/Mobile/GetJobCard")]
        [HttpPost]
        public Result GetJobCard(GetJobCard json)
        {
            Result r = new Result();
            try
            {
                string app_key = json.app_key;
                string token = json.token;
                string user_id = json.user_id;
                string inspection_no = json.inspection_no;
                string cat_id = json.cat_id;

                r = DbFile.VerifyAccount(r, app_key, user_id, token);
                if (r.Status != -1)
                    return r;

                string query = " select * from vehicle where vin='" + SqlText(json.vin) + "'";
                string json_vehicle = DbFile.IList_GetTable_Json(query);

                // A cat_id of '0', with or without surrounding spaces, means every category; any
                // other value filters by cat_id. A null cat_id throws at Trim and is reported
                // through the catch.
                if (cat_id.Trim() == "0")
                {
                    query = " select * from Inspection_Order_Detail where inspection_id='" + SqlText(json.inspection_no) + "'";
                }
                else
                {
                    query = " select * from Inspection_Order_Detail where inspection_id='" + SqlText(json.inspection_no) + "' and cat_id='" + SqlText(cat_id) + "'";
                }

                string json_job_card = DbFile.IList_GetTable_Json(query);

                var obj = new { json_vehicle = json_vehicle, json_job_card = json_job_card };
                string json_final = Newtonsoft.Json.JsonConvert.SerializeObject(obj);


                r.Status = 1;
                r.Message = "Record Fetched Successfully!!";
                r.Response = json_final;

            }
            catch (Exception e)
            {
                r.Status = 0;
                r.Message = e.Message;
            }
            return r;
        }

        /// <summary>
        /// Clients must call the route as spelled in the attribute, not by the method name. It
        /// returns three JSON strings: the categories used by the inspection, its parameters with
        /// their current status and remarks, and the vehicle.
        /// </summary>
        [Route("api/Mobile/GetInpsectionForm")]
        [HttpPost]
        public Result GetInspectionForm(GetInspectionForm json)
        {
            Result r = new Result();
            try
            {
                string app_key = json.app_key;
                string token = json.token;
                string user_id = json.user_id;


                r = DbFile.VerifyAccount(r, app_key, user_id, token);
                if (r.Status != -1)
                    return r;

                // Lists each category that has at least one detail row for this inspection, joined
                // through inspection_master. DISTINCT removes the repeats caused by the many
                // detail rows per category.
                string query = " select distinct im.id,im.name from inspection_detail id " +
                                    " inner join inspection_category im on im.id=id.inspection_master " +
                                    " where id.pidno='" + SqlText(json.inspect_id) + "' order by name; ";

                string json_category = DbFile.IList_GetTable_Json(query);

                // Joins detail rows to parameters through inpection_parameter, spelled as the
                // column is. im.cat ties each parameter back to a category from the first query.
                query = " select distinct im.id,im.name,im.cat,id.istatus,id.remarks  from inspection_detail id  " +
                                "  inner join inspection_parameter im on im.id = id.inpection_parameter " +
                                "   where id.pidno = '" + SqlText(json.inspect_id) + "' order by name;";

                string json_inspection_master = DbFile.IList_GetTable_Json(query);

                query = " select * from vehicle where vin='" + SqlText(json.vin) + "'";
                string json_vehicle = DbFile.IList_GetTable_Json(query);

                var obj = new { json_category = json_category, json_inspection_master = json_inspection_master, json_vehicle = json_vehicle };
                string json_final = Newtonsoft.Json.JsonConvert.SerializeObject(obj);

                r.Status = 1;
                r.Message = "Record Fetched Successfully!!";
                r.Response = json_final;

            }
            catch (Exception e)
            {
                r.Status = 0;
                r.Message = e.Message;
            }
            return r;
        }

        /// <summary>
        /// Creates an inspection in one transaction: it numbers it, inserts the master row, inserts
        /// one blank detail row per catalogue parameter and writes a log entry. The transaction
        /// commits only when the log insert affects a row. Otherwise disposing the connection rolls
        /// everything back. Response carries the new master identity, which the detail rows store
        /// as pidno.
        /// </summary>
        [Route("api/Mobile/AddInspection")]
        [HttpPost]
        public Result AddInspection(AddInspection json)
        {
            Result r = new Result();
            try
            {
                string app_key = json.app_key;
                string token = json.token;
                string user_id = json.user_id;

                r = DbFile.VerifyAccount(r, app_key, user_id, token);
                if (r.Status != -1)
                    return r;

                string query = " INSERT INTO [dbo].[inspection_master] " +
                                "           ([vno],[reg_no],[model],[mileage],[chasis_no],[colour],[make],[fuel_type],[variant],[years],[tr_type], " +
                                "            [eng_no],[ins_date],[charges],[paid],[balance],[customer],[contactno],[comments],[acode],[itype],[stats],[pay_date],[ent_no],[created_by])" +
                                "     values(@vno,@reg_no,@model,@mileage,@chasis_no,@colour,@make,@fuel_type,@variant,@years,@tr_type, " +
                                "            @eng_no,@ins_date,@charges,@paid,@balance,@customer,@contactno,@comments,@acode,@itype,@stats,@pay_date,@entryno,@created_by) ;select SCOPE_IDENTITY() as code;";

                string query_detail = " INSERT INTO [dbo].[inspection_detail] " +
                                    "           (pidno,inspection_master,inpection_parameter,istatus,remarks)" +
                                    "     values (@pidno,@inspection_master,@inpection_parameter,@istatus,@remarks)";

                SqlTransaction trans = null;
                SqlCommand command = null;
                int serialno = 0;
                int inspection_code = 0;
                int inspection_code_detail = 0;
                int log_code = 0;
                int status = 0;

                // Loads the full category and parameter catalogue before the transaction opens,
                // and every pair becomes one detail row. For example, 4 categories with 10
                // parameters each give 40 rows. An empty catalogue still commits a master row with
                // no details.
                DataTable dt = DbFile.IList_GetTable("select ic.id as inspection_master,ip.id as inspection_parameter from inspection_category ic inner join inspection_parameter ip on ic.id=ip.cat;");

                try
                {
                    using (SqlConnection scdb = new SqlConnection(DbFile.cs))
                    {
                        scdb.Open();

                        trans = scdb.BeginTransaction();

                        // The next ledger number is the highest entryno plus 1, so 57 gives 58.
                        // With no Ledger rows, ExecuteScalar returns null and Convert.ToInt32
                        // turns that into 0. The transaction must be passed because SqlClient
                        // rejects commands on a connection with a pending local transaction unless
                        // they enlist in it.
                        using (command = new SqlCommand("select top 1 isnull(entryno,0)+1 from Ledger order by entryno desc;", scdb, trans))
                        {
                            serialno = Convert.ToInt32(command.ExecuteScalar());
                        }

                        // vno is the highest existing vno plus 1, so 41 gives 42. An empty table
                        // yields null, and numbering starts at 1.
                        using (command = new SqlCommand("select top 1 isnull(vno,0) from inspection_master order by vno desc", scdb, trans))
                        {
                            object obj = command.ExecuteScalar();
                            if (obj == null || obj == DBNull.Value)
                            {
                                inspection_code = 1;
                            }
                            else
                            {
                                inspection_code = Convert.ToInt32(obj) + 1;
                            }
                        }

                        // The INSERT is followed by SELECT SCOPE_IDENTITY(), so ExecuteScalar
                        // returns the identity generated by this insert rather than a row count.
                        using (command = new SqlCommand(query, scdb, trans))
                        {
                            command.Parameters.AddWithValue("vno", inspection_code);
                            command.Parameters.AddWithValue("reg_no", json.regno);
                            command.Parameters.AddWithValue("model", json.model);
                            // Mileage must parse as a decimal in the server's current culture.
                            // '12500' is stored as '12500' and null becomes '0'. Text such as
                            // 'n/a' throws FormatException, which bypasses the SqlException catch
                            // and is reported by its message.
                            command.Parameters.AddWithValue("mileage", Convert.ToDecimal(json.mileage).ToString());
                            command.Parameters.AddWithValue("chasis_no", json.vin);
                            command.Parameters.AddWithValue("colour", json.colour);
                            command.Parameters.AddWithValue("make", json.maker);
                            command.Parameters.AddWithValue("fuel_type", json.fuel_type);
                            command.Parameters.AddWithValue("variant", "");
                            command.Parameters.AddWithValue("years", json.years);
                            command.Parameters.AddWithValue("tr_type", "-");
                            command.Parameters.AddWithValue("eng_no", "-");
                            // The date is passed as yyyy-MM-dd HH:mm:ss text in server local time,
                            // as elsewhere in this controller.
                            command.Parameters.AddWithValue("ins_date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            command.Parameters.AddWithValue("charges", "0");
                            command.Parameters.AddWithValue("paid", "0");
                            command.Parameters.AddWithValue("balance", "0");
                            command.Parameters.AddWithValue("customer", "");
                            command.Parameters.AddWithValue("contactno", "");
                            command.Parameters.AddWithValue("comments", "");
                            command.Parameters.AddWithValue("acode", DBNull.Value);
                            command.Parameters.AddWithValue("itype", "");
                            command.Parameters.AddWithValue("stats", DBNull.Value);
                            command.Parameters.AddWithValue("pay_date",DBNull.Value);
                            // created_by comes from user_id, the same value VerifyAccount checked.
                            command.Parameters.AddWithValue("created_by", json.user_id);
                            command.Parameters.AddWithValue("entryno", serialno);
                            inspection_code_detail = Convert.ToInt32(command.ExecuteScalar());
                        }


                        // A non-positive identity leaves the transaction uncommitted, so nothing
                        // from this call is kept.
                        if (inspection_code_detail > 0)
                        {

                            using (command = new SqlCommand(query_detail, scdb, trans))
                            {

                                // The parameters are declared once with fixed types, and only
                                // their values change per row. Their order matches the
                                // Parameters[0] to [4] indexes used below.
                                command.Parameters.Add("pidno", SqlDbType.Int);
                                command.Parameters.Add("inspection_master", SqlDbType.Int);
                                command.Parameters.Add("inpection_parameter", SqlDbType.Int);
                                command.Parameters.Add("istatus", SqlDbType.VarChar);
                                command.Parameters.Add("remarks", SqlDbType.VarChar);

                                // Each catalogue pair gets a detail row with empty istatus and
                                // remarks. UpdateInspection later replaces these rows with the
                                // filled-in values.
                                foreach (DataRow dr in dt.Rows)
                                {
                                    command.Parameters[0].Value = inspection_code_detail;
                                    command.Parameters[1].Value = Convert.ToInt32(dr["inspection_master"]);
                                    command.Parameters[2].Value = Convert.ToInt32(dr["inspection_parameter"]);
                                    command.Parameters[3].Value = "";
                                    command.Parameters[4].Value = "";
                                    status += command.ExecuteNonQuery();
                                }
                            }

                            // The log Entry is the vno, not the identity. Type IN with 'New Entry'
                            // marks creation, while UpdateInspection logs 'Modified Entry'.
                            using (command = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(" + inspection_code + ",'IN',@edate,@s_user,@l_user,'New Entry','',@users_id)", scdb, trans))
                            {
                                command.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                command.Parameters.AddWithValue("s_user", json.username ?? "");
                                command.Parameters.AddWithValue("l_user", json.device ?? "");
                                command.Parameters.AddWithValue("users_id", json.user_id ?? "");
                                log_code = command.ExecuteNonQuery();
                            }

                            // The commit depends only on the log insert; the detail row count
                            // accumulated in status is not checked.
                            if (log_code > 0)
                            {
                                trans.Commit();
                                r.Status = 1;
                                r.Message = "Record Fetched Successfully!!";
                                r.Response = inspection_code_detail.ToString();
                            }
                            else
                            {
                                r.Status = 0;
                                r.Message = "Record Fetched Failed!!";
                                r.Response = "";
                            }
                        }
                        else
                        {
                            r.Status = 0;
                            r.Message = "Record Fetched Failed!!";
                            r.Response = "";
                        }

                    }
                }
                catch (SqlException sex)
                {
                    r.Status = 0;
                    r.Message = "Record Fetched Failed!!";
                    r.Response = "";
                }

            }
            catch (Exception e)
            {
                r.Status = 0;
                r.Message = e.Message;
            }
            return r;
        }

        /// <summary>
        /// Replaces all detail rows of an inspection with rows parsed from the data field, inside
        /// one transaction that also logs 'Modified Entry'. It commits only when at least one old
        /// row was deleted and the log insert succeeds. Response is the number of rows deleted, not
        /// the number inserted.
        /// </summary>
        [Route("api/Mobile/UpdateInspection")]
        [HttpPost]
        public Result UpdateInspection(UpdateInspection json)
        {
            Result r = new Result();
            try
            {
                string app_key = json.app_key;
                string token = json.token;
                string user_id = json.user_id;

                r = DbFile.VerifyAccount(r, app_key, user_id, token);
                if (r.Status != -1)
                    return r;

                string query_detail = " INSERT INTO [dbo].[inspection_detail] " +
                                    "           (pidno,inspection_master,inpection_parameter,istatus,remarks)" +
                                    "     values (@pidno,@inspection_master,@inpection_parameter,@istatus,@remarks)";

                SqlTransaction trans = null;
                SqlCommand command = null;
                int inspection_code = 0;
                int inspection_code_detail = 0;
                int log_code = 0;

                // data must be a JSON array of objects with cat, parameter, status and remarks
                // fields, for example [{"cat":3,"parameter":17,"status":"OK","remarks":""}].
                // Malformed text throws here, before the connection opens.
                DataTable dt = Newtonsoft.Json.JsonConvert.DeserializeObject<DataTable>(json.data);

                try
                {
                    using (SqlConnection scdb = new SqlConnection(DbFile.cs))
                    {
                        scdb.Open();
                        trans = scdb.BeginTransaction();

                        // Deleting first makes this a full replacement. Because the delete shares
                        // the transaction, any later failure restores the old rows.
                        using (command = new SqlCommand("Delete from inspection_detail where pidno=@pidno", scdb, trans))
                        {
                            command.Parameters.AddWithValue("pidno", json.inspect_id ?? "");
                            inspection_code = command.ExecuteNonQuery();
                        }

                        // Zero deleted rows means this inspect_id had no details. The update is
                        // then refused and nothing is written.
                        if (inspection_code > 0)
                        {

                            using (command = new SqlCommand(query_detail, scdb, trans))
                            {

                                command.Parameters.Add("pidno", SqlDbType.Int);
                                command.Parameters.Add("inspection_master", SqlDbType.Int);
                                command.Parameters.Add("inpection_parameter", SqlDbType.Int);
                                command.Parameters.Add("istatus", SqlDbType.VarChar);
                                command.Parameters.Add("remarks", SqlDbType.VarChar);

                                foreach (DataRow dr in dt.Rows)
                                {
                                    // Every new row takes pidno from inspect_id, not from the data
                                    // rows. A data row without a cat or parameter column throws,
                                    // and the uncommitted transaction is discarded.
                                    command.Parameters[0].Value = json.inspect_id;
                                    command.Parameters[1].Value = Convert.ToInt32(dr["cat"]);
                                    command.Parameters[2].Value = Convert.ToInt32(dr["parameter"]);
                                    // Convert.ToString turns a null status or remarks cell into an
                                    // empty string.
                                    command.Parameters[3].Value = Convert.ToString(dr["status"]);
                                    command.Parameters[4].Value = Convert.ToString(dr["remarks"]);
                                    inspection_code_detail += command.ExecuteNonQuery();
                                }
                            }

                            using (command = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(@entry,'IN',@edate,@s_user,@l_user,'Modified Entry','',@users_id)", scdb, trans))
                            {
                                // The log Entry comes from inspect_code, which the client supplies
                                // separately from inspect_id. AddInspection logs the vno in this
                                // column.
                                command.Parameters.AddWithValue("entry", json.inspect_code ?? "");
                                command.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                command.Parameters.AddWithValue("s_user", json.username ?? "");
                                command.Parameters.AddWithValue("l_user", json.device ?? "");
                                command.Parameters.AddWithValue("users_id", json.user_id ?? "");
                                log_code = command.ExecuteNonQuery();
                            }

                            if (log_code > 0)
                            {

                                trans.Commit();
                                r.Status = 1;
                                r.Message = "Record Updated Successfully!!";
                                r.Response = inspection_code.ToString();
                            }
                            else
                            {
                                r.Status = 0;
                                r.Message = "Record Updated Failed!!";
                                r.Response = "";
                            }
                        }
                        else
                        {
                            r.Status = 0;
                            r.Message = "Record Updated Failed!!";
                            r.Response = "";
                        }

                    }
                }
                catch (SqlException sex)
                {
                    r.Status = 0;
                    r.Message = "Record Fetched Failed!!";
                    r.Response = "";
                }

            }
            catch (Exception e)
            {
                r.Status = 0;
                r.Message = e.Message;
            }
            return r;
        }

        /// <summary>
        /// Returns the vehicle and the list of expected image slots from inspection_images_demo,
        /// each paired with the image uploaded for this inspection if one exists.
        /// </summary>
        [Route("api/Mobile/GetInspectionImages")]
        [HttpPost]
        public Result GetInspectionImages(GetInspectionImages json)
        {
            Result r = new Result();
            try
            {
                string app_key = json.app_key;
                string token = json.token;
                string user_id = json.user_id;

                r = DbFile.VerifyAccount(r, app_key, user_id, token);
                if (r.Status != -1)
                    return r;

                string query = " select * from vehicle where vin='" + SqlText(json.vin) + "'";
                string json_vehicle = DbFile.IList_GetTable_Json(query);

                // The inspection_id test sits in the ON clause, so every demo slot appears even
                // without an upload, with name, inspection_id and url null. Moving the test to
                // WHERE would drop the empty slots.
                query = " select demo.id as dm_id,demo.name as dm_name,demo.url as dm_url,img.name,img.inspection_id,img.url from inspection_images_demo demo " +
                        " left join inspection_images img on img.image_id = demo.id" +
                        " and inspection_id = '" + SqlText(json.inspect_id) + "'";

                string json_images = DbFile.IList_GetTable_Json(query);

                var obj = new { json_vehicle = json_vehicle, json_images = json_images };
                string json_final = Newtonsoft.Json.JsonConvert.SerializeObject(obj);

                r.Status = 1;
                r.Message = "Record Fetched Successfully!!";
                r.Response = json_final;

            }
            catch (Exception e)
            {
                r.Status = 0;
                r.Message = e.Message;
            }
            return r;
        }

        /// <summary>
        /// Returns the vehicle for vin and the inspection_master row whose id equals inspect_id, as
        /// two JSON strings in one wrapper.
        /// </summary>
        [Route("api/Mobile/GetInspectionDetail")]
        [HttpPost]
        public Result GetInspectionDetail(GetInspectionDetail json)
        {
            Result r = new Result();
            try
            {
                string app_key = json.app_key;
                string token = json.token;
                string user_id = json.user_id;

                r = DbFile.VerifyAccount(r, app_key, user_id, token);
                if (r.Status != -1)
                    return r;

                string query = " select * from vehicle where vin='" + SqlText(json.vin) + "'";
                string json_vehicle = DbFile.IList_GetTable_Json(query);

                query = " Select * from inspection_master where id='" + SqlText(json.inspect_id) + "' order by id desc";
                string json_inspection = DbFile.IList_GetTable_Json(query);

                var obj = new { json_vehicle = json_vehicle, json_inspection = json_inspection };
                string json_final = Newtonsoft.Json.JsonConvert.SerializeObject(obj);

                r.Status = 1;
                r.Message = "Record Fetched Successfully!!";
                r.Response = json_final;

            }
            catch (Exception e)
            {
                r.Status = 0;
                r.Message = e.Message;
            }
            return r;
        }

        #endregion Inspection job
    }

    #region Private Class

    /// <summary>
    /// Web API binds these properties from the request JSON by name, so the snake_case names are
    /// the wire format every client must send.
    /// </summary>
    public class UsersInfo
    {
        public string app_key { get; set; }
        public string token { get; set; }
        public string user_id { get; set; }

    }

    public class GetVehicleInfo
    {
        public string app_key { get; set; }
        public string token { get; set; }
        public string user_id { get; set; }
        public string vin { get; set; }
    }

    /// <summary>
    /// Body for both AddVehicle and UpdateVehicle. id is the vehicle code and is read only by
    /// UpdateVehicle. image holds base64 picture data, with or without a data URL header.
    /// </summary>
    public class AddVehicle
    {
        public string app_key { get; set; }
        public string token { get; set; }
        public string user_id { get; set; }
        public string id { get; set; }
        public string vin { get; set; }
        public string maker { get; set; }
        public string model { get; set; }
        public string colour { get; set; }
        public string mileage { get; set; }
        public string regno { get; set; }
        public string engno { get; set; }
        public string fuel_type { get; set; }
        public string years { get; set; }
        public string name { get; set; }
        public string address { get; set; }
        public string phone { get; set; }
        public string mobile { get; set; }
        public string image { get; set; }

    }

    /// <summary>
    /// A cat_id of '0' asks for all categories. inspection_no is matched against
    /// Inspection_Order_Detail.inspection_id.
    /// </summary>
    public class GetJobCard
    {
        public string app_key { get; set; }
        public string token { get; set; }
        public string user_id { get; set; }
        public string inspection_no { get; set; }
        public string vin { get; set; }
        public string cat_id { get; set; }

    }

    /// <summary>
    /// inspect_id is matched against inspection_detail.pidno, which AddInspection sets to the
    /// master identity.
    /// </summary>
    public class GetInspectionForm
    {
        public string app_key { get; set; }
        public string token { get; set; }
        public string user_id { get; set; }
        public string inspect_id { get; set; }
        public string vin { get; set; }

    }

    /// <summary>
    /// The vehicle fields are copied into the new inspection_master row. username and device go to
    /// the log's s_user and l_user columns.
    /// </summary>
    public class AddInspection
    {
        public string app_key { get; set; }
        public string token { get; set; }
        public string user_id { get; set; }

        public string vin { get; set; }
        public string maker { get; set; }
        public string model { get; set; }
        public string colour { get; set; }
        public string mileage { get; set; }
        public string regno { get; set; }
        public string engno { get; set; }
        public string fuel_type { get; set; }
        public string years { get; set; }
        public string userid { get; set; }
        public string username { get; set; }
        public string device { get; set; }

    }

    /// <summary>
    /// inspect_id selects the detail rows to replace, and inspect_code is written to the log Entry.
    /// data is a JSON array sent as a string, not as a nested object.
    /// </summary>
    public class UpdateInspection
    {
        public string app_key { get; set; }
        public string token { get; set; }
        public string user_id { get; set; }
        public string inspect_id { get; set; }
        public string inspect_code { get; set; }
        public string data { get; set; }
        public string username { get; set; }
        public string device { get; set; }
    }

    /// <summary>
    /// inspect_id filters the uploaded images joined to the demo slots.
    /// </summary>
    public class GetInspectionImages
    {
        public string app_key { get; set; }
        public string token { get; set; }
        public string user_id { get; set; }
        public string inspect_id { get; set; }
        public string vin { get; set; }

    }

    public class GetInspectionDetail
    {
        public string app_key { get; set; }
        public string token { get; set; }
        public string user_id { get; set; }

        public string vin { get; set; }
        public string inspect_id { get; set; }


    }

    /// <summary>
    /// pass_old is checked against the decrypted stored password before pass_new is encrypted and
    /// saved.
    /// </summary>
    public class UpdatePassword
    {
        public string app_key { get; set; }
        public string token { get; set; }
        public string user_id { get; set; }
        public string pass_old { get; set; }
        public string pass_new { get; set; }


    }
    #endregion Private
}
