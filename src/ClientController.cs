/*
 * Serves a JSON-over-HTTP API for a mobile client. It covers login with token issue, lookups of
 * zones, towns, transports, customers and products, create-or-update of towns, transports and
 * customers with optional images, and creating, replacing and deleting orders. Every POST endpoint
 * except Login first passes the UserData block (app key, user id, token) to DbFile.VerifyAccount
 * and returns that Result as-is when its Status is 404 or 403. SQL text is built by concatenation,
 * with text values passed through Quote and numbers through Number or Convert, then run by DbFile
 * helpers. Each endpoint catches any exception and turns it into Status 0 with the message
 * "Database Exception".
 */
using Newtonsoft.Json;
using MobileServices;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.Security;
using System.Net.Http.Headers;

namespace MobileServices.Controllers
{
    public class ClientController : ApiController
    {
        /// <summary>
        /// Application key that Login expects; both sides are trimmed before comparing, so
        /// surrounding spaces in either value do not cause a mismatch.
        /// </summary>
        string app_key = "YOUR_APP_KEY";
        /// <summary>
        /// Table filled by the read endpoints and by Login; each method assigns it before reading
        /// it, so no value carries over between methods in use.
        /// </summary>
        DataTable dt = null;

        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' SQL literal, e.g. O'Neil
        /// becomes O''Neil. Null returns null, which concatenates as an empty string.
        /// </summary>
        private static string Quote(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Checks that a value reads as a plain decimal in invariant culture and returns its
        /// trimmed text for direct insertion into SQL. Only a sign, a decimal point and surrounding
        /// spaces are allowed: " -12.5 " returns "-12.5", while "1,000" or "1e5" throw
        /// FormatException. A null value converts to an empty string, which fails the parse and
        /// throws as well; callers' catch blocks report this as "Database Exception".
        /// </summary>
        private static string Number(object value)
        {
            decimal number;
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            NumberStyles styles = NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite;
            if (!decimal.TryParse(text, styles, CultureInfo.InvariantCulture, out number))
            {
                throw new FormatException("Invalid numeric value");
            }
            // The text is returned, not the parsed decimal, so the digits reach SQL exactly as
            // sent, minus whitespace.
            return text.Trim();
        }

        [HttpPost]
        [Route("Login")]
        public Result Login(Login json)
        {
            Result obj = new Result();
            try
            {
                string App_key = json.App_Key;
                string email = json.Email;
                string pass = json.Pass;
                string device_key = json.Device_Key;
                // A key mismatch returns before any database access, with Status 404.
                if (App_key.Trim() != app_key.Trim())
                {
                    obj.Status = 404;
                    obj.Message = "App Key Mismatched";
                    return obj;
                }
                // A null Device_Key (or null App_Key above) throws here and is reported through
                // the catch block as "Database Exception".
                if (device_key.Trim() == String.Empty)
                {
                    obj.Status = 403;
                    obj.Message = "Device key Is Empty";
                    return obj;
                }
                string get_pass_sql = "select pass from dbo.SO where CODE='" + Quote(email) + "'";
                string email_pass = DbFile.IList_ExecuteScalerValue_String(get_pass_sql);
                // No stored password for the code is reported the same way as a wrong password.
                if (email_pass.Trim() == String.Empty)
                {
                    obj.Status = 0;
                    obj.Message = "Incorrect Username/Password";
                    return obj;
                }
                // The stored value is decrypted and compared with the sent password by exact,
                // case-sensitive string equality.
                if (!PasswordHashing.Decrypt(email_pass).Equals(pass))
                {
                    obj.Status = 0;
                    obj.Message = "Incorrect Username/Password";
                }
                else
                {
                    // The new token replaces any earlier one for this code, so a fresh login makes
                    // the previous token stale in SO.
                    string token = PasswordHashing.get_unique_string();

                    int a = DbFile.IList_execute("Update SO set token='" + token + "' where cODE='" + Quote(email.Trim()) + "'");
                    
                    // The user row and device log are produced only when the token update changed
                    // at least one row; otherwise the method sets no status of its own.
                    if (a > 0)
                    {

                        string sql = " Select u.Code as id,u.Name,'" + token + "' as Token,'YOUR_APP_KEY' as App_Key  from SO u where CODE=" + Number(email);
                        dt = DbFile.IList_GetTable(sql);
                        // The device log row needs the id from the query above, so it is written
                        // only when that query returned a row.
                        if (dt.Rows.Count > 0)
                        {
                            sql = " Insert Into mobile_log(users,u_type,edate,m_model,m_manufact,m_brand) values(" + dt.Rows[0]["id"] + ",'SO','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + Quote(json.Model) + "','" + Quote(json.Manufacturar) + "','" + Quote(json.Brand) + "')";
                            DbFile.IList_execute(sql);
                        }
                        obj.Status = 1;
                        obj.Message = "User Found!";
                        // The serialized table is a JSON array of rows with columns id, Name,
                        // Token and App_Key.
                        obj.Response = JsonConvert.SerializeObject(dt);
                    }
                }

            }
            catch (Exception ez) { obj.Status = 0; obj.Message = "Database Exception"; }
            return obj;
        }


        [HttpPost]
        [Route("GetZone")]
        public Result GetZone(UserData UserInfo)
        {
            Result obj = new Result();
            try
            {

                obj = DbFile.VerifyAccount(obj, UserInfo.App_Key, UserInfo.UserId, UserInfo.Token);
                if (obj.Status == 404 || obj.Status == 403)
                {
                    return obj;
                }
                string sql = " Select distinct c.code as [Zone_Id],c.Name as Zone_Name  from ac  inner  join town t on t.code=ac.town  inner  join city c on c.code=t.CCode  inner  join so on so.code=ac.so  where  ac.so = " + Number(UserInfo.UserId) + " order by c.Name";
                dt = DbFile.IList_GetTable(sql);
                // A null table and an empty one are both reported as "Data Not Found".
                if (dt != null)
                {

                    if (dt.Rows.Count > 0)
                    {
                        obj.Status = 1;
                        obj.Message = "Data Found";
                        obj.Response = JsonConvert.SerializeObject(dt);

                    }
                    else
                    {
                        obj.Status = 0;
                        obj.Message = "Data Not Found";
                    }
                }
                else
                {
                    obj.Status = 0;
                    obj.Message = "Data Not Found";
                }
            }
            catch (Exception ez) { obj.Status = 0; obj.Message = "Database Exception"; }
            return obj;
        }

        [HttpPost]
        [Route("GetTown")]
        public Result GetTown(GetTown json)
        {
            Result obj = new Result();
            try
            {


                UserData UserInfo = json.UserInfo;
                obj = DbFile.VerifyAccount(obj, UserInfo.App_Key, UserInfo.UserId, UserInfo.Token);
                if (obj.Status == 404 || obj.Status == 403)
                {
                    return obj;
                }
                string sql = "  select c.code as [Zone_Id],c.Name as Zone_Name,t.code as [Town_Id],  t.Name as Town_Name,isnull(a.Total,0) as Total from so_town st  inner join town t on t.code=st.town  inner join city c on c.code=t.CCode  inner join so on so.code=st.so  left join(select ac.so,ac.town,count(*) as Total   from ac where ac.so=" + Number(UserInfo.UserId) + " group by ac.so,ac.town)a on a.town=st.town  where st.so = " + Number(UserInfo.UserId);
                // A null or whitespace TownId skips the filter and returns every assigned town.
                if (json.TownId != null)
                {
                    if (json.TownId.Trim() != "")
                    {
                        sql += " and t.code=" + Number(json.TownId);
                    }
                }
                sql += " order by t.Name";
                dt = DbFile.IList_GetTable(sql);
                if (dt != null)
                {

                    if (dt.Rows.Count > 0)
                    {
                        obj.Status = 1;
                        obj.Message = "Data Found";
                        obj.Response = JsonConvert.SerializeObject(dt);

                    }
                    else
                    {
                        obj.Status = 0;
                        obj.Message = "Data Not Found";
                    }
                }
                else
                {
                    obj.Status = 0;
                    obj.Message = "Data Not Found";
                }
            }
            catch (Exception ez) { obj.Status = 0; obj.Message = "Database Exception"; }
            return obj;
        }
        [HttpPost]
        [Route("AddTown")]
        public Result AddTown(AddTown json)
        {
            Result obj = new Result();
            try
            {
                UserData UserInfo = json.UserInfo;
                obj = DbFile.VerifyAccount(obj, UserInfo.App_Key, UserInfo.UserId, UserInfo.Token);
                if (obj.Status == 404 || obj.Status == 403)
                {
                    return obj;
                }
                // The name is trimmed before the lookup, so names that differ only in surrounding
                // spaces count as duplicates.
                string sel = "select Code from Town where Name='" + Quote(json.TownName.Trim()) + "' and CCode="+Number(json.ZoneId) + ";";
                int check=DbFile.IList_ExecuteScalerValue(sel);
                if(check>0 && check.ToString() != json.TownId)
                {
                    obj.Status = 0;
                    obj.Message = "Town Name Already Exist";
                    return obj;
                }
                int town_id = 0;
                // Blank or non-numeric TownId means "create"; any text that Int32.TryParse accepts
                // means "update".
                if(!Int32.TryParse(json.TownId,out town_id)) { 
                // The batch inserts the row and returns SCOPE_IDENTITY() as a scalar, so town_n_id
                // is the new key; name_urdu receives the untrimmed name.
                string sql = " Insert Into Town(CCODE,NAME,EDATE,ACTIVE,name_urdu) values(" + Number(json.ZoneId) + ",'" + Quote(json.TownName.Trim()) + "','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',1,'"+Quote(json.TownName)+"');select SCOPE_IDENTITY() as code;";
                    int town_n_id = DbFile.IList_ExecuteScalerValue(sql);
                    if (town_n_id > 0)
                    {
                        obj.Status = 1;
                        obj.Message = "Town Addedd Succesfully";
                        obj.Response = "";
                    }
                    else
                    {
                        obj.Status = 0;
                        obj.Message = "Unable To Add New Town";
                    }
                }else
                {
                    // TownId is placed in the SQL without Number; it already passed Int32.TryParse
                    // above.
                    string sql2 = " Update Town set Name='" + Quote(json.TownName.Trim()) + "', Zone=" + Number(json.ZoneId) + " where id=" + json.TownId + ";";
                    int town_n_id2 = DbFile.IList_execute(sql2);
                    // Zero affected rows (no town with that id) gives "Unable To Update This
                    // Town".
                    if (town_n_id2 > 0)
                    {
                        obj.Status = 1;
                        obj.Message = "Town Updated Succesfully";
                        obj.Response = "";
                    }
                    else
                    {
                        obj.Status = 0;
                        obj.Message = "Unable To Update This Town";
                    }
                }
            }
            catch (Exception ez) { obj.Status = 0; obj.Message = "Database Exception"; }
            return obj;
        }

        [HttpPost]
        [Route("GetTransport")]
        public Result GetTransport(GetTransport json)
        {
            Result obj = new Result();
            try
            {
                UserData UserInfo = json.UserInfo;
                obj = DbFile.VerifyAccount(obj, UserInfo.App_Key, UserInfo.UserId, UserInfo.Token);
                if (obj.Status == 404 || obj.Status == 403)
                {
                    return obj;
                }
                string sql = " DECLARE @zone INT;DECLARE @province INT;  Set @zone=( Select top 1  city from so inner join supervisor su on su.code=so.Supervisor where so.code=" + Number(UserInfo.UserId) + ");  Set @province=(select pr.code from province pr inner join city c on c.pcode=pr.code where c.code=@zone); select distinct tr.Code as Id,tr.Name from trans_profile tp  inner join transport tr on tr.code=tp.trans_code  inner join town t on t.code=tp.town_code  inner join city c on c.code=t.ccode  inner join province pr on pr.code=c.pcode  where pr.code=@province and tr.Name!=''  ";
                if (json.TransportId != null)
                {
                    if (json.TransportId.Trim() != "")
                    {
                        sql += " and tr.Code=" + Number(json.TransportId);
                    }
                }
                sql += " order by tr.Name";
                dt = DbFile.IList_GetTable(sql);
                if (dt != null)
                {

                    if (dt.Rows.Count > 0)
                    {
                        obj.Status = 1;
                        obj.Message = "Data Found";
                        obj.Response = JsonConvert.SerializeObject(dt);

                    }
                    else
                    {
                        obj.Status = 0;
                        obj.Message = "Data Not Found";
                    }
                }
                else
                {
                    obj.Status = 0;
                    obj.Message = "Data Not Found";
                }
            }
            catch (Exception ez) { obj.Status = 0; obj.Message = "Database Exception"; }
            return obj;
        }
        [HttpPost]
        [Route("AddTransport")]
        public Result AddTransport(AddTransport json)
        {
            Result obj = new Result();
            try
            {
                UserData UserInfo = json.UserInfo;
                obj = DbFile.VerifyAccount(obj, UserInfo.App_Key, UserInfo.UserId, UserInfo.Token);
                if (obj.Status == 404 || obj.Status == 403)
                {
                    return obj;
                }
                string sel = "select top 1 code from Transport where Name='" + Quote(json.TransportName.Trim()) + "' ;";
                int check = DbFile.IList_ExecuteScalerValue(sel);
                string id = "";
                if (check > 0 && check.ToString() != json.TransportId)
                {
                    obj.Status = 0;
                    obj.Message = "Transport Name Already Added";
                    
                }else { 
                int transport_id = 0;
                if (!Int32.TryParse(json.TransportId, out transport_id))
                {
                    // A blank Addres row is inserted first, and its identity becomes the new
                    // transport's addres key.
                    int addres_id = DbFile.IList_ExecuteScalerValue("Insert Into Addres values('','','','',Null,''); SELECT SCOPE_IDENTITY() AS CODE");
                    string sql = " Insert Into Transport(NAME,Active,addres,name_urdu) values  ('" + Quote(json.TransportName.Trim()) + "',1,"+addres_id+",'"+Quote(json.TransportName)+"'); select SCOPE_IDENTITY() as code;";
                    int code = DbFile.IList_ExecuteScalerValue(sql);
                        
                    // id records which row the image step below applies to: the new key on insert,
                    // or the sent TransportId on update.
                    id = code.ToString();
                    if (code > 0)
                    {
                        obj.Status = 1;
                        obj.Message = "Transport Addedd Succesfully";
                        obj.Response = "";
                    }
                    else
                    {
                        obj.Status = 0;
                        obj.Message = "Unable To Add New Transport";
                    }
                }
                else
                {
                    string sql2 = " Update Transport set Name='" + Quote(json.TransportName.Trim()) + "'  where id=" + json.TransportId + ";";
                    int transport_n_id2 = DbFile.IList_execute(sql2);
                    id = json.TransportId;
                    if (transport_n_id2 > 0)
                    {
                        obj.Status = 1;
                        obj.Message = "Transport Updated Succesfully";
                        obj.Response = "";
                    }
                    else
                    {
                        obj.Status = 0;
                        obj.Message = "Unable To Update This Transport";
                    }
                   }
                }
                // Runs after either branch, whatever its outcome, as long as a row id was chosen.
                if (id.Trim() != "")
                {
                    // A missing or blank Image sets url to null, so an update sent without an
                    // image drops any stored image path.
                    if ((json.Image ?? "").Trim() != "")
                    {
                        SaveImage(id, json.Image, "Transports");
                        // The stored path mirrors the file SaveImage writes:
                        // /Images/Transports/{id}/{id}.jpg.
                        string sql2 = " Update Transport set url='/Images/Transports/" + id + "/" + id + ".jpg' where id=" + id + ";";
                        DbFile.IList_execute(sql2);
                    }
                    else
                    {
                        string sql2 = " Update Transport set url=null  where id=" + id + ";";
                        DbFile.IList_execute(sql2);
                    }
                }
            }
            catch (Exception ez) { obj.Status = 0; obj.Message = "Database Exception"; }
            return obj;
        }
        /// <summary>
        /// Decodes a base64 image, with or without a "data:image...," prefix, and writes it as
        /// {id}.jpg under ~/Images/{folder}/{id}, creating the folder if needed. The bytes are
        /// loaded through System.Drawing and saved again as JPEG, so any format it can read is
        /// converted, and an existing file for that id is overwritten. Invalid base64 or image data
        /// throws to the caller.
        /// </summary>
        private void SaveImage(string id,string data,string folder)
        {
            string filename = id + ".jpg";
            string path = System.Web.Hosting.HostingEnvironment.MapPath("~/Images/" + folder + "/" + id);
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
            string imgPath = System.IO.Path.Combine(path, filename);
            // Everything up to the last comma is dropped, e.g. "data:image/png;base64,iVBOR..."
            // keeps only "iVBOR...".
            if (data.Contains("data:image"))
            {
                data = data.Substring(data.LastIndexOf(',') + 1);
            }
            Byte[] bitmapData = Convert.FromBase64String(data);
            using (System.IO.MemoryStream streamBitmap = new System.IO.MemoryStream(bitmapData, 0, bitmapData.Length))
            {
                streamBitmap.Write(bitmapData, 0, bitmapData.Length);
                using (System.Drawing.Image image = System.Drawing.Image.FromStream(streamBitmap, true))
                {
                    image.Save(imgPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
            }
        }
        [HttpPost]
        [Route("AddCustomer")]
        public Result AddCustomer(AddCustomer json)
        {
            Result obj = new Result();
            try
            {
                UserData UserInfo = json.UserInfo;
                obj = DbFile.VerifyAccount(obj, UserInfo.App_Key, UserInfo.UserId, UserInfo.Token);
                if (obj.Status == 404 || obj.Status == 403)
                {
                    return obj;
                }
                string id = "";
                string sel = "select top 1 acode from ac where Title='" + Quote(json.CustomerName.Trim()) + "' ;";
                int check = DbFile.IList_ExecuteScalerValue(sel);
                if (check > 0 && check.ToString() != json.CustomerId)
                {
                    obj.Status = 0;
                    obj.Message = "Customer Name Already Added";
                    

                }
                else { 
                    int customer_id = 0;
                    if (!Int32.TryParse(json.CustomerId, out customer_id))
                    {
                        // A blank Transport is stored as SQL null. Contact1, Contact2, Address and
                        // Transport are trimmed here, so a null in any of them throws and is
                        // reported as "Database Exception". Opening_Date keeps only the date.
                        string sql= "insert into Customer(Name,Account_Title,Contact1,Contact2,Addres,Users,Town,Transport,Opening_Date) values('" + Quote(json.CustomerName.Trim()) + "','" + Quote(json.Title) + "','" + Quote(json.Contact1.Trim()) + "','" + Quote(json.Contact2.Trim()) + "','" + Quote(json.Address.Trim()) + "'," + Number(UserInfo.UserId) + "," + Number(json.Town) + "," + (json.Transport.Trim() == "" ? "null" : Number(json.Transport)) + ", '" + DateTime.Now.ToString("yyyy-MM-dd") + "');select SCOPE_IDENTITY() as code;";
                        int code = DbFile.IList_ExecuteScalerValue(sql);
                        id = code.ToString();
                        if (code > 0)
                        {
                            obj.Status = 1;
                            obj.Message = "Customer Addedd Succesfully";
                            obj.Response = "";
                        }
                        else
                        {
                            obj.Status = 0;
                            obj.Message = "Unable To Add New Customer";
                        }
                    }
                    else
                    {
                        // The update changes Town and Transport but not Users or Opening_Date;
                        // blank Transport becomes null here too.
                        string sql2 =" Update Customer set Name='" + Quote(json.CustomerName.Trim()) + "', Account_Title='" + Quote(json.Title) + "',Contact1='" + Quote(json.Contact1) + "',Contact2='" + Quote(json.Contact2) + "', Addres='" + Quote(json.Address) + "',Town=" + Number(json.Town) + ",Transport=" + (json.Transport.Trim() == "" ? "null" : Number(json.Transport)) + " where id=" + json.CustomerId + ";";
                        int customer_n_id2 = DbFile.IList_execute(sql2);
                        id = json.CustomerId;
                        if (customer_n_id2 > 0)
                        {
                            obj.Status = 1;
                            obj.Message = "Customer Updated Succesfully";
                            obj.Response = "";
                        }
                        else
                        {
                            obj.Status = 0;
                            obj.Message = "Unable To Update This Customer";
                        }
                    }
                }
                if (id.Trim() != "")
                {
                    // A missing or blank Image clears image_url, matching the behavior in
                    // AddTransport.
                    if ((json.Image ?? "").Trim() != "")
                    {
                        SaveImage(id, json.Image, "Customer");
                        string sql2 = " Update Customer set image_url='/Images/Customer/" + id + "/" + id + ".jpg' where id=" + id + ";";
                        DbFile.IList_execute(sql2);
                    }
                    else
                    {
                        string sql2 = " Update Customer set image_url=null  where id=" + id + ";";
                        DbFile.IList_execute(sql2);
                    }
                }
            }
            catch (Exception ez) { obj.Status = 0; obj.Message = "Database Exception"; }
            return obj;
        }

        [HttpPost]
        [Route("GetCustomer")]
        public Result GetCustomer(GetCustomer json)
        {
            Result obj = new Result();
            try
            {
                UserData UserInfo = json.UserInfo;
                obj = DbFile.VerifyAccount(obj, UserInfo.App_Key, UserInfo.UserId, UserInfo.Token);
                if (obj.Status == 404 || obj.Status == 403)
                {
                    return obj;
                }
                string sql = " Select c.*,t.Name as Town_Name,tr.Name as tr_Name,  z.id as Zone_Id,z.Name as Zone_Name from Customer c  inner join Users u on u.id=c.Users  inner join Town t on t.id=c.Town  inner join Zone z on z.id=t.Zone  left join Transport tr on tr.id=c.Transport  where u.id = " + Number(UserInfo.UserId);
                if (json.CustomerId != null)
                {
                    if (json.CustomerId.Trim() != "")
                    {
                        sql += " and c.id=" + Number(json.CustomerId);
                    }
                }
                sql += " order by c.Name";
                dt = DbFile.IList_GetTable(sql);
                if (dt != null)
                {

                    if (dt.Rows.Count > 0)
                    {
                        obj.Status = 1;
                        obj.Message = "Data Found";
                        obj.Response = JsonConvert.SerializeObject(dt);

                    }
                    else
                    {
                        obj.Status = 0;
                        obj.Message = "Data Not Found";
                    }
                }
                else
                {
                    obj.Status = 0;
                    obj.Message = "Data Not Found";
                }
            }
            catch (Exception ez) { obj.Status = 0; obj.Message = "Database Exception"; }
            return obj;
        }
        

        [HttpPost]
        [Route("GetProductById")]
        public Result GetProductById(GetProduct json)
        {
            Result obj = new Result();
            try
            {
                UserData UserInfo = json.UserInfo;
                obj = DbFile.VerifyAccount(obj, UserInfo.App_Key, UserInfo.UserId, UserInfo.Token);
                if (obj.Status == 404 || obj.Status == 403)
                {
                    return obj;
                }
                string sql = " Select * from Product   where id =" + Number(json.ProductId) + "; ";
                // This local table hides the dt field. Unlike the list endpoints there is no null
                // check, so a null table reaches Rows, throws, and is reported as "Database
                // Exception".
                DataTable dt = DbFile.IList_GetTable(sql);
                if (dt.Rows.Count > 0)
                {
                    obj.Status = 1;
                    obj.Message = "Data Found";
                    obj.Response = JsonConvert.SerializeObject(dt);

                }
                else
                {
                    obj.Status = 0;
                    obj.Message = "Data Not Found";
                }
            }
            catch (Exception ez) { obj.Status = 0; obj.Message = "Database Exception"; }
            return obj;
        }
        [HttpGet]
        [Route("Test")]
        public string Test()
        {
            return "Testing";
        }

        [HttpPost]
        [Route("NewOrder")]
        public Result NewOrder(NewOrder json)
        {
            Result obj = new Result();
            try
            {
                UserData UserInfo = json.UserInfo;
                obj = DbFile.VerifyAccount(obj, UserInfo.App_Key, UserInfo.UserId, UserInfo.Token);
                if (obj.Status == 404 || obj.Status == 403)
                {
                    return obj;
                }
                int OrderNo = 1;
                string sq = " Select top 1 orderno from OrderMaster where users=" + Number(UserInfo.UserId) + " order by orderno desc ;";
                int max = DbFile.IList_ExecuteScalerValue(sq);
                if (max > 0)
                {
                    OrderNo = max + 1;
                }
                // The details are parsed before any write, so malformed JSON fails the call
                // without touching the database.
                DataTable OrderDetail = JsonConvert.DeserializeObject<DataTable>(json.OrderDetail);
                // Non-numeric zone, town, customer or totals make Convert throw, and a blank
                // transport becomes null.
                string sql = "insert into OrderMaster(orderno,users,zone,town,customer,transport,edate,total_qty,total_amount) values(" + OrderNo + "," + Number(UserInfo.UserId) + "," + Convert.ToInt32(json.zone) + "," + Convert.ToInt32(json.town) + "," + Convert.ToInt32(json.customer) + "," + (json.transport.Trim() == "" ? "null" : Convert.ToInt32(json.transport).ToString()) + ",'" + DateTime.Now.ToString("yyyy-MM-dd") + "'," + Convert.ToDecimal(json.total_qty) + "," + Convert.ToDecimal(json.total_amount) + ");select SCOPE_IDENTITY() as code;";
                using (SqlConnection con = new SqlConnection(DbFile.cs))
                {
                    con.Open();
                    SqlTransaction trans = con.BeginTransaction();
                    // The header and the later line inserts are given the same transaction.
                    int id = DbFile.IList_ExecuteScalerValue(sql, trans);
                    int od = 0;
                    if (id > 0)
                    {
                        sql = "";
                        // All line inserts are joined into one batch, so a single execute call
                        // writes every line.
                        foreach (DataRow pdr in OrderDetail.Rows)
                        {
                            sql += "insert into OrderDetail(pid,product,qty,rate,amount) values(" + id + "," + Number(pdr["product"]) + "," + Convert.ToDecimal(pdr["qty"]) + "," + Convert.ToDecimal(pdr["rate"]) + "," + Convert.ToDecimal(pdr["amount"]) + ");";

                        }
                        od = DbFile.IList_execute(sql, trans);
                        // Commit happens only when the line batch affected rows. Leaving the using
                        // block without Commit closes the connection, which rolls back the header
                        // insert as well.
                        if (od > 0)
                        {
                            trans.Commit();
                            obj.Status = 1;
                            obj.Message = "New Order Create Successfully";
                        }
                    }
                    else
                    {
                        obj.Status = 0;
                        obj.Message = "Unable To Create New Order";
                    }
                }


            }
            catch (Exception ez) { obj.Status = 0; obj.Message = "Database Exception"; }
            return obj;
        }
        [HttpPost]
        [Route("UpdateOrder")]
        public Result UpdateOrder(UpdateOrder json)
        {
            Result obj = new Result();
            try
            {

                UserData UserInfo = json.UserInfo;
                obj = DbFile.VerifyAccount(obj, UserInfo.App_Key, UserInfo.UserId, UserInfo.Token);
                if (obj.Status == 404 || obj.Status == 403)
                {
                    return obj;
                }
                int a = 0;
               
                // Lines go first because their subquery finds the header ids; with the header gone
                // first it would match nothing.
                string dSql = " Delete from OrderDetail where pid in (select id from OrderMaster where id=" + Convert.ToInt32(json.id) + " and users=" + Number(UserInfo.UserId) + "); Delete from OrderMaster where id=" + Convert.ToInt32(json.id) + " and users=" + Number(UserInfo.UserId) + "; ";
                using (SqlConnection con = new SqlConnection(DbFile.cs))
                {
                    con.Open();
                    SqlTransaction trans = con.BeginTransaction();
                    int del = DbFile.IList_execute(dSql, trans);
                    if (del > 0)
                    {
                        // IDENTITY_INSERT is switched on only for this insert so the original id
                        // can be written explicitly, then switched off in the same batch. orderno
                        // comes from the request and edate is reset to today.
                        string sql = " SET IDENTITY_INSERT OrderMaster ON ;  insert into OrderMaster(id,orderno,users,zone,town,customer,transport,edate,total_qty,total_amount) values (" + Number(json.id) + "," + Number(json.orderno) + "," + Number(UserInfo.UserId) + "," + Convert.ToInt32(json.zone) + "," + Convert.ToInt32(json.town) + "," + Convert.ToInt32(json.customer) + " ," + (json.transport.Trim() == "" ? "null" : Convert.ToInt32(json.transport).ToString()) + ",'" + DateTime.Now.ToString("yyyy-MM-dd") + "'," + Convert.ToDecimal(json.total_qty) + "," + Convert.ToDecimal(json.total_amount) + "); SET IDENTITY_INSERT OrderMaster OFF ; ";
                        int id = DbFile.IList_execute(sql, trans);
                        if (id > 0)
                        {
                            sql = "";
                            DataTable OrderDetail = JsonConvert.DeserializeObject<DataTable>(json.OrderDetail);
                            foreach (DataRow pdr in OrderDetail.Rows)
                            {
                                sql += "insert into OrderDetail(pid,product,qty,rate,amount) values(" + Convert.ToInt32(json.id) + "," + Number(pdr["product"]) + "," + Convert.ToDecimal(pdr["qty"]) + "," + Convert.ToDecimal(pdr["rate"]) + "," + Convert.ToDecimal(pdr["amount"]) + ");";

                            }

                            a = DbFile.IList_execute(sql, trans);
                            // As in NewOrder, only a line batch that affected rows commits;
                            // otherwise disposing the connection rolls back the deletes too.
                            if (a > 0)
                            {
                                trans.Commit();
                                obj.Status = 1;
                                obj.Message = "Order Updated Successfully";
                            }
                        }
                        else
                        {
                            obj.Status = 0;
                            obj.Message = "Unable To Update Order";
                        }
                    }else
                    {
                        obj.Status = 0;
                        obj.Message = "Unable To Update Order";
                    }
                }
            }
            catch (Exception ez) { obj.Status = 0; obj.Message = "Database Exception"; }
            return obj;
        }
        [HttpPost]
        [Route("DeleteOrder")]
        public Result DeleteOrder(DeleteOrder json)
        {
            Result obj = new Result();
            try
            {
                UserData UserInfo = json.UserInfo;
                obj = DbFile.VerifyAccount(obj, UserInfo.App_Key, UserInfo.UserId, UserInfo.Token);
                if (obj.Status == 404 || obj.Status == 403)
                {
                    return obj;
                }

                string sql = " Delete from OrderDetail where pid in (select id from OrderMaster where id=" + Convert.ToInt32(json.id) + " and users=" + Number(UserInfo.UserId) + "); Delete from OrderMaster where id=" + Convert.ToInt32(json.id) + " and users=" + Number(UserInfo.UserId) + "; ";
                int del = DbFile.IList_execute(sql);
                // Any affected row counts as success; zero means no order with that id for this
                // user.
                if (del > 0)
                {
                    obj.Status = 1;
                    obj.Message = "Order Deleted Successfully";
                }
                else
                {
                    obj.Status = 0;
                    obj.Message = "Unable To Delete This Order";
                }
            }
            catch (Exception ez) { obj.Status = 0; obj.Message = "Database Exception"; }
            return obj;
        }
        [HttpPost]
        [Route("PasswordUpdate")]
        public Result PasswordUpdate(PasswordChanged json)
        {
            Result obj = new Result();
            try
            {
                UserData UserInfo = json.UserInfo;
                string oldPass = json.OldPass;
                string newPass = json.NewPass;
                obj = DbFile.VerifyAccount(obj, UserInfo.App_Key, UserInfo.UserId, UserInfo.Token);
                if (obj.Status == 404 || obj.Status == 403)
                {
                    return obj;
                }
                string get_pass_sql = "select Pass from dbo.Users where id=" + Number(UserInfo.UserId);
                string email_pass = DbFile.IList_ExecuteScalerValue_String(get_pass_sql);
                if (email_pass.Trim() == String.Empty)
                {
                    obj.Status = 0;
                    obj.Message = "Incorrect OldPassword";
                    return obj;
                }
                if (!PasswordHashing.Decrypt(email_pass).Equals(oldPass))
                {
                    obj.Status = 0;
                    obj.Message = "Incorrect OldPassword";
                }
                else
                {
                    string enc_newpass = PasswordHashing.Encrypt(newPass);
                    // The encrypted text goes through Quote so any single quote it contains stays
                    // inside the SQL literal.
                    int a = DbFile.IList_execute("Update users set Pass='" + Quote(enc_newpass) + "' where id=" + Number(UserInfo.UserId));
                    if (a > 0)
                    {
                        obj.Status = 1;
                        obj.Message = "Password Update Successfully";
                        obj.Response = "Password Update Successfully";
                    }
                }

            }
            catch (Exception ez) { obj.Status = 0; obj.Message = "Database Exception"; }
            return obj;
        }
    }

    /// <summary>
    /// Login request body: credentials, the app and device keys checked by Login, and device
    /// details written to mobile_log.
    /// </summary>
    public class Login
    {
        public string Email { get; set; }
        public string Pass { get; set; }
        public string App_Key { get; set; }
        public string Device_Key { get; set; }
        public string Model { get; set; }
        public string Manufacturar { get; set; }
        public string Brand { get; set; }

    }
    /// <summary>
    /// Credentials sent with every POST call except Login and checked through DbFile.VerifyAccount.
    /// Token is the value Login issues.
    /// </summary>
    public class UserData
    {
        public string UserId { get; set; }
        public string Token { get; set; }
        public string App_Key { get; set; }
    }
    /// <summary>
    /// TownId is optional; null or blank returns all of the user's towns.
    /// </summary>
    public class GetTown
    {
        public UserData UserInfo { get; set; }
        public string TownId { get; set; }
    }
    /// <summary>
    /// TownId is blank or non-numeric for a new town, and the existing numeric id for an update.
    /// </summary>
    public class AddTown
    {
        public UserData UserInfo { get; set; }
        public string TownId { get; set; }
        public string TownName { get; set; }
        public string ZoneId { get; set; }
    }
    public class GetTransport
    {
        public UserData UserInfo { get; set; }
        public string TransportId { get; set; }
    }
    /// <summary>
    /// Image holds base64 data, optionally with a data-URI prefix; blank clears the stored image
    /// path.
    /// </summary>
    public class AddTransport
    {
        public UserData UserInfo { get; set; }
        public string TransportId { get; set; }
        public string TransportName { get; set; }
        public string Image { get; set; }
    }
    public class GetCustomer
    {

        public UserData UserInfo { get; set; }
        public string CustomerId { get; set; }
    }
    /// <summary>
    /// CustomerId follows the AddTown create/update rule; blank Transport is stored as null; Image
    /// follows the AddTransport rule.
    /// </summary>
    public class AddCustomer
    {

        public UserData UserInfo { get; set; }
        public string CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string Title { get; set; }
        public string Contact1 { get; set; }
        public string Contact2 { get; set; }
        public string Address { get; set; }
        public string Town { get; set; }
        public string Transport { get; set; }
        public string Image { get; set; }


    }
    public class GetProduct
    {

        public UserData UserInfo { get; set; }
        public string ProductId { get; set; }
    }
    /// <summary>
    /// All values arrive as text and are converted while the SQL is built; OrderDetail holds the
    /// lines as a JSON array.
    /// </summary>
    public class NewOrder
    {

        public UserData UserInfo { get; set; }
        public string zone { get; set; }
        public string town { get; set; }
        public string customer { get; set; }
        public string transport { get; set; }
        public string edate { get; set; }
        public string total_qty { get; set; }
        public string total_amount { get; set; }
        public string OrderDetail { get; set; }


    }
    /// <summary>
    /// id and orderno identify the existing order and are written back unchanged; the other fields
    /// replace the stored header and lines.
    /// </summary>
    public class UpdateOrder
    {

        public UserData UserInfo { get; set; }
        public string id { get; set; }
        public string orderno { get; set; }
        public string zone { get; set; }
        public string town { get; set; }
        public string customer { get; set; }
        public string transport { get; set; }
        public string edate { get; set; }
        public string total_qty { get; set; }
        public string total_amount { get; set; }
        public string OrderDetail { get; set; }


    }
    /// <summary>
    /// Only id selects the order to delete; the caller's user id limits it to that user's orders.
    /// </summary>
    public class DeleteOrder
    {

        public UserData UserInfo { get; set; }
        public string id { get; set; }
        public string orderno { get; set; }

    }
    /// <summary>
    /// OldPass must match the decrypted stored password before NewPass is encrypted and saved.
    /// </summary>
    public class PasswordChanged
    {

        public UserData UserInfo { get; set; }
        public string OldPass { get; set; }
        public string NewPass { get; set; }
    }
}
