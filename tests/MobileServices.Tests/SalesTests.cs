/*
 * Drives each sales-app route end to end: every test makes a fresh sales officer through Seed,
 * posts JSON bodies through Service.Post, and then checks both the reply's Status, Message and
 * Response and the rows left in the database through Database. Each Seed has its own code, and
 * names are suffixed with seed.Code so tests sharing one database don't see each other's rows.
 * Response holds JSON text that Service.Rows parses before Text reads a field. Order and
 * PlaceOrder build the bodies shared by the three order tests.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace MobileServices.Tests
{
    // The sales app's jobs (src/ClientController.cs), called over HTTP.
    public class SalesTests
    {
        /// <summary>
        /// Reads a property as text whatever its JSON kind, so numeric ids and string names can
        /// both be compared with strings such as seed.UserId; GetProperty throws
        /// KeyNotFoundException when the property is missing.
        /// </summary>
        static string Text(JsonElement row, string name)
        {
            return row.GetProperty(name).ToString();
        }

        [Fact]
        public void LoginGivesTokenAndWritesMobileLog()
        {
            Seed seed = Seed.SalesOfficer();
            Login login = seed.Login(Seed.Password);
            // SalesOfficer has already logged in once, so this is the second login.
            Assert.Equal(1, login.Result.Status);
            Assert.Equal(seed.UserId, Text(Service.Rows(login.Result.Response)[0], "id"));
            // The token in the reply must be the one stored on the SO row, so each login replaces
            // the stored token.
            Assert.Equal(login.Token, Database.Scalar("select token from SO where CODE=@p0", seed.Code));
            // Both logins send Model M1 and each writes one mobile_log row, so the count is 2.
            Assert.Equal(2, Database.Int("select count(*) from mobile_log where users=@p0 and u_type='SO' and m_model='M1'", seed.Code));
        }

        [Fact]
        public void LoginRefusesWrongPasswordAndOldTokenIsRefused()
        {
            Seed seed = Seed.SalesOfficer();
            Result wrong = seed.Login("wrong").Result;
            Assert.Equal(0, wrong.Status);
            Assert.Equal("Incorrect Username/Password", wrong.Message);

            // Email "0" is never a code from Database.NewCode, so this is an unknown user, and it
            // gets the same message as a wrong password.
            Result unknown = Service.Post("Login", new { Email = "0", Pass = "x", App_Key = Service.AppKey, Device_Key = "device" });
            Assert.Equal("Incorrect Username/Password", unknown.Message);

            string old = seed.Token;
            // Logging in again issues a new token and stores it on the seed so later calls use it.
            seed.Token = seed.Login(Seed.Password).Token;
            Result refused = Service.Post("GetZone", new { UserId = seed.UserId, Token = old, App_Key = Service.AppKey });
            // The old token is refused with 403 in the body's Status; the current token passes the
            // check and reaches the zone query, which finds nothing because no customer exists
            // yet.
            Assert.Equal(403, refused.Status);
            Assert.Equal("Data Not Found", Service.Post("GetZone", seed.UserInfo).Message);

            // Scalar is called here only for its update; with pass null, even an empty password
            // must not log in.
            Database.Scalar("update SO set pass=null where CODE=@p0", seed.Code);
            Assert.Equal(0, seed.Login("").Result.Status);
        }

        [Fact]
        public void GetZoneListsZonesOfTheUsersCustomers()
        {
            Seed seed = Seed.SalesOfficer();
            // Zones come from the user's customers, so before any customer is added the route
            // replies Data Not Found.
            Assert.Equal("Data Not Found", Service.Post("GetZone", seed.UserInfo).Message);
            seed.Customer("Zone customer " + seed.Code);
            Result result = Service.Post("GetZone", seed.UserInfo);
            Assert.Equal(1, result.Status);
            JsonElement row = Service.Rows(result.Response).EnumerateArray().Single();
            // Zone_Id equals the user id because SalesOfficer gives the officer, its city and its
            // town's Zone the same code, and Zone_Name is that city's name.
            Assert.Equal(seed.UserId, Text(row, "Zone_Id"));
            Assert.Equal("City " + seed.Code, Text(row, "Zone_Name"));
        }

        [Fact]
        public void GetTownCountsCustomersAndFiltersByTown()
        {
            Seed seed = Seed.SalesOfficer();
            seed.Customer("Town customer A " + seed.Code);
            seed.Customer("Town customer B " + seed.Code);
            // An empty TownId lists every town of the user; both customers sit in seed.Town, so
            // one row comes back with Total 2.
            Result all = Service.Post("GetTown", new { UserInfo = seed.UserInfo, TownId = "" });
            Assert.Equal(1, all.Status);
            JsonElement row = Service.Rows(all.Response).EnumerateArray().Single();
            Assert.Equal(seed.Town.ToString(), Text(row, "Town_Id"));
            Assert.Equal("2", Text(row, "Total"));

            Assert.Equal(1, Service.Post("GetTown", new { UserInfo = seed.UserInfo, TownId = seed.Town.ToString() }).Status);
            // No town has code 0, so filtering by it gives Status 0.
            Assert.Equal(0, Service.Post("GetTown", new { UserInfo = seed.UserInfo, TownId = "0" }).Status);
        }

        [Fact]
        public void AddTownAddsEditsAndRefusesAnExistingName()
        {
            Seed seed = Seed.SalesOfficer();
            string name = "New town " + seed.Code;
            // An empty TownId means add; the new town is then found by name under CCode seed.Code.
            Result added = Service.Post("AddTown", new { UserInfo = seed.UserInfo, TownId = "", TownName = name, ZoneId = seed.UserId });
            Assert.Equal("Town Addedd Succesfully", added.Message);
            int town = Database.Int("select code from Town where Name=@p0 and CCode=@p1", name, seed.Code);

            // Adding the same name again is refused, but sending the same name with the town's own
            // id is an update and is accepted.
            Result again = Service.Post("AddTown", new { UserInfo = seed.UserInfo, TownId = "", TownName = name, ZoneId = seed.UserId });
            Assert.Equal(0, again.Status);
            Assert.Equal("Town Name Already Exist", again.Message);
            Result kept = Service.Post("AddTown", new { UserInfo = seed.UserInfo, TownId = town.ToString(), TownName = name, ZoneId = seed.UserId });
            Assert.Equal("Town Updated Succesfully", kept.Message);

            Result edited = Service.Post("AddTown", new { UserInfo = seed.UserInfo, TownId = town.ToString(), TownName = name + " renamed", ZoneId = seed.UserId });
            Assert.Equal("Town Updated Succesfully", edited.Message);
            // ZoneId was seed.UserId, so the renamed row's Zone column holds seed.Code.
            Assert.Equal(seed.Code, Database.Int("select Zone from Town where code=@p0 and Name=@p1", town, name + " renamed"));
        }

        [Fact]
        public void GetTransportListsTransportsOfTheUsersProvince()
        {
            Seed seed = Seed.SalesOfficer();
            // The one transport expected is the one Seed links to its town through trans_profile,
            // the town being linked to the officer through so_town.
            Result all = Service.Post("GetTransport", new { UserInfo = seed.UserInfo, TransportId = "" });
            Assert.Equal(1, all.Status);
            JsonElement row = Service.Rows(all.Response).EnumerateArray().Single();
            Assert.Equal(seed.Transport.ToString(), Text(row, "Id"));
            Assert.Equal("Transport " + seed.Code, Text(row, "Name"));
            Assert.Equal(1, Service.Post("GetTransport", new { UserInfo = seed.UserInfo, TransportId = seed.Transport.ToString() }).Status);
        }

        [Fact]
        public void AddTransportAddsWithImageThenRenames()
        {
            Seed seed = Seed.SalesOfficer();
            string name = "Carrier " + seed.Code;
            // Image is a data URI; adding saves it as Images/Transports/<id>/<id>.jpg, stores that
            // path as url and creates one Addres row joined through t.addres.
            Result added = Service.Post("AddTransport", new { UserInfo = seed.UserInfo, TransportId = "", TransportName = name, Image = Seed.Png });
            Assert.Equal("Transport Addedd Succesfully", added.Message);
            int id = Database.Int("select code from Transport where Name=@p0", name);
            Assert.True(File.Exists(Seed.ImagePath("Transports", id)));
            Assert.Equal("/Images/Transports/" + id + "/" + id + ".jpg", Database.Scalar("select url from Transport where code=@p0", id));
            Assert.Equal(1, Database.Int("select count(*) from Addres a inner join Transport t on t.addres=a.code where t.code=@p0", id));

            // An update with an empty Image still renames; the next call repeats the same name
            // with an image and is accepted as well.
            Result renamed = Service.Post("AddTransport", new { UserInfo = seed.UserInfo, TransportId = id.ToString(), TransportName = name + " renamed", Image = "" });
            Assert.Equal("Transport Updated Succesfully", renamed.Message);
            Assert.Equal(name + " renamed", Database.Scalar("select Name from Transport where code=@p0", id));
            Result kept = Service.Post("AddTransport", new { UserInfo = seed.UserInfo, TransportId = id.ToString(), TransportName = name + " renamed", Image = Seed.Png });
            Assert.Equal("Transport Updated Succesfully", kept.Message);
        }

        [Fact]
        public void AddCustomerAddsWithImageThenEdits()
        {
            Seed seed = Seed.SalesOfficer();
            string name = "Shop " + seed.Code;
            // The same anonymous body is posted twice so the second post tests the duplicate-name
            // check for this user.
            var customer = new { UserInfo = seed.UserInfo, CustomerId = "", CustomerName = name, Title = "Title", Contact1 = "111", Contact2 = "222", Address = "Street 1", Town = seed.Town.ToString(), Transport = seed.Transport.ToString(), Image = Seed.Png };
            Assert.Equal("Customer Addedd Succesfully", Service.Post("AddCustomer", customer).Message);
            int id = Database.Int("select id from Customer where Name=@p0 and Users=@p1", name, seed.Code);
            Assert.True(File.Exists(Seed.ImagePath("Customer", id)));
            Assert.Equal("Customer Name Already Added", Service.Post("AddCustomer", customer).Message);

            Result edited = Service.Post("AddCustomer", new { UserInfo = seed.UserInfo, CustomerId = id.ToString(), CustomerName = name + " edited", Title = "Title", Contact1 = "333", Contact2 = "", Address = "Street 2", Town = seed.Town.ToString(), Transport = "", Image = "" });
            Assert.Equal("Customer Updated Succesfully", edited.Message);
            // An empty Transport and Image on edit must be stored as null; otherwise the where
            // clause matches no row and Scalar gives no "333".
            Assert.Equal("333", Database.Scalar("select Contact1 from Customer where id=@p0 and Transport is null and image_url is null", id));
            // Reusing the edited name on the customer's own id is an update, not a duplicate.
            Result kept = Service.Post("AddCustomer", new { UserInfo = seed.UserInfo, CustomerId = id.ToString(), CustomerName = name + " edited", Title = "Title", Contact1 = "444", Contact2 = "", Address = "Street 2", Town = seed.Town.ToString(), Transport = "", Image = "" });
            Assert.Equal("Customer Updated Succesfully", kept.Message);
        }

        [Fact]
        public void GetCustomerListsTheUsersCustomersOrOne()
        {
            Seed seed = Seed.SalesOfficer();
            int first = seed.Customer("Customer A " + seed.Code);
            seed.Customer("Customer B " + seed.Code);
            Result all = Service.Post("GetCustomer", new { UserInfo = seed.UserInfo, CustomerId = "" });
            Assert.Equal(1, all.Status);
            // An empty CustomerId lists all the user's customers, here the two just added.
            Assert.Equal(2, Service.Rows(all.Response).GetArrayLength());

            Result one = Service.Post("GetCustomer", new { UserInfo = seed.UserInfo, CustomerId = first.ToString() });
            JsonElement row = Service.Rows(one.Response).EnumerateArray().Single();
            // Asking for one customer returns its town and city names, both built from seed.Code.
            Assert.Equal("Town " + seed.Code, Text(row, "Town_Name"));
            Assert.Equal("City " + seed.Code, Text(row, "Zone_Name"));
        }

        [Fact]
        public void GetProductByIdGivesTheProduct()
        {
            Seed seed = Seed.SalesOfficer();
            Result result = Service.Post("GetProductById", new { UserInfo = seed.UserInfo, ProductId = seed.Product.ToString() });
            Assert.Equal(1, result.Status);
            Assert.Equal("Product " + seed.Code, Text(Service.Rows(result.Response)[0], "Name"));
            // No product has id 0, so Status is 0.
            Assert.Equal(0, Service.Post("GetProductById", new { UserInfo = seed.UserInfo, ProductId = "0" }).Status);
        }

        /// <summary>
        /// Body shared by NewOrder and UpdateOrder: id is null for a new order and the order id for
        /// an update; totals are fixed at 5 and 50 whatever the lines say, and transport and edate
        /// are sent empty.
        /// </summary>
        static object Order(Seed seed, int customer, string id, string lines)
        {
            return new { UserInfo = seed.UserInfo, id = id, orderno = "1", zone = seed.UserId, town = seed.Town.ToString(), customer = customer.ToString(), transport = "", edate = "", total_qty = "5", total_amount = "50", OrderDetail = lines };
        }

        /// <summary>
        /// A line whose product is the text "x" makes the service reply Database Exception, which
        /// the order tests use to check that nothing is written.
        /// </summary>
        const string BadLine = "[{\"product\":\"x\",\"qty\":1,\"rate\":10,\"amount\":10}]";

        static int PlaceOrder(Seed seed, int customer)
        {
            // Two lines of qty 2 and 3 at rate 10 give qty 5 and amount 50, matching the totals in
            // Order.
            string two = "[{\"product\":" + seed.Product + ",\"qty\":2,\"rate\":10,\"amount\":20},{\"product\":" + seed.Product + ",\"qty\":3,\"rate\":10,\"amount\":30}]";
            Assert.Equal("New Order Create Successfully", Service.Post("NewOrder", Order(seed, customer, null, two)).Message);
            // orderno "1" from Order is matched here as orderno=1 to find the new master row.
            return Database.Int("select id from OrderMaster where users=@p0 and orderno=1 and customer=@p1", seed.Code, customer);
        }

        [Fact]
        public void NewOrderWritesMasterAndLines()
        {
            Seed seed = Seed.SalesOfficer();
            int customer = seed.Customer("Buyer " + seed.Code);
            Assert.Equal("Database Exception", Service.Post("NewOrder", Order(seed, customer, null, BadLine)).Message);
            // The failed order leaves no master row, so master and lines are written together or
            // not at all.
            Assert.Equal(0, Database.Int("select count(*) from OrderMaster where customer=@p0", customer));
            int order = PlaceOrder(seed, customer);
            Assert.Equal(2, Database.Int("select count(*) from OrderDetail where pid=@p0", order));
        }

        [Fact]
        public void UpdateOrderReplacesTheOrderAndItsLines()
        {
            Seed seed = Seed.SalesOfficer();
            int customer = seed.Customer("Buyer " + seed.Code);
            int order = PlaceOrder(seed, customer);
            // A failing update must leave the order as it was, so both old lines are still there.
            Assert.Equal("Database Exception", Service.Post("UpdateOrder", Order(seed, customer, order.ToString(), BadLine)).Message);
            Assert.Equal(2, Database.Int("select count(*) from OrderDetail where pid=@p0", order));
            string one = "[{\"product\":" + seed.Product + ",\"qty\":5,\"rate\":10,\"amount\":50}]";
            Assert.Equal("Order Updated Successfully", Service.Post("UpdateOrder", Order(seed, customer, order.ToString(), one)).Message);
            // having count(*)=1 returns no row unless the two old lines were replaced by exactly
            // one, and that line carries qty 5.
            Assert.Equal(5, Database.Int("select sum(qty) from OrderDetail where pid=@p0 having count(*)=1", order));
            // The update keeps the same master row under the same id.
            Assert.Equal(1, Database.Int("select count(*) from OrderMaster where id=@p0", order));
        }

        [Fact]
        public void DeleteOrderDeletesOnce()
        {
            Seed seed = Seed.SalesOfficer();
            int order = PlaceOrder(seed, seed.Customer("Buyer " + seed.Code));
            Assert.Equal("Order Deleted Successfully", Service.Post("DeleteOrder", new { UserInfo = seed.UserInfo, id = order.ToString(), orderno = "1" }).Message);
            Assert.Equal(0, Database.Int("select count(*) from OrderDetail where pid=@p0", order));
            // The order is gone after the first delete, so deleting it again is refused.
            Assert.Equal("Unable To Delete This Order", Service.Post("DeleteOrder", new { UserInfo = seed.UserInfo, id = order.ToString(), orderno = "1" }).Message);
        }

        [Fact]
        public void PasswordUpdateChecksTheOldPassword()
        {
            Seed seed = Seed.SalesOfficer();
            Result wrong = Service.Post("PasswordUpdate", new { UserInfo = seed.UserInfo, OldPass = "wrong", NewPass = "next" });
            Assert.Equal("Incorrect OldPassword", wrong.Message);

            Result changed = Service.Post("PasswordUpdate", new { UserInfo = seed.UserInfo, OldPass = Seed.Password, NewPass = "next" });
            Assert.Equal(1, changed.Status);
            // The new password is stored in Users under the officer's code, and after decryption
            // it must equal "next"; logging in with it then succeeds.
            Assert.Equal("next", PasswordHashing.Decrypt((string)Database.Scalar("select Pass from Users where id=@p0", seed.Code)));
            Assert.Equal(1, seed.Login("next").Result.Status);
        }
    }
}
