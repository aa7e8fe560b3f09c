/*
 * Drives the inspection app's HTTP jobs from end to end and checks the rows they leave in the
 * database. Each test gets its own seeded sales officer, whose token and user id go into every
 * request, and names its vehicles and categories after the seed's code so they cannot clash with
 * other tests. AddVehicle and AddInspection build the common setup through the service itself,
 * while extra rows are written directly with Database. Several replies carry their rows as JSON
 * text inside a named property, which Part unpacks.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace MobileServices.Tests
{
    // The inspection app's jobs (src/MobileController.cs), called over HTTP.
    public class InspectionTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test works with a newly seeded user.
        /// </summary>
        readonly Seed seed = Seed.SalesOfficer();
        /// <summary>
        /// Set by AddInspection and read afterwards by the tests that look up its parameters.
        /// </summary>
        int category;

        /// <summary>
        /// Pass id as null to add a vehicle, or as the vehicle's code to update it; the image
        /// defaults to the seed's PNG.
        /// </summary>
        object Vehicle(string id, string vin, string model, string image = Seed.Png)
        {
            return new { app_key = Service.AppKey, token = seed.Token, user_id = seed.UserId, id = id, vin = vin, maker = "Maker", model = model, colour = "Red", mileage = "1200", regno = "R-1", engno = "E-1", fuel_type = "Petrol", years = "2020", name = "Owner", address = "Street", phone = "1", mobile = "2", image = image };
        }

        string AddVehicle()
        {
            // The seed's code makes the VIN unique, so the existing-VIN check only trips when a
            // test asks for it.
            string vin = "VIN" + seed.Code;
            Assert.Equal(1, Service.Post("api/Mobile/AddVehicle", Vehicle(null, vin, "Model A")).Status);
            return vin;
        }

        object Ask(string vin, string inspect_id)
        {
            return new { app_key = Service.AppKey, token = seed.Token, user_id = seed.UserId, vin = vin, inspect_id = inspect_id };
        }

        /// <summary>
        /// The named property holds a JSON string, so the rows are parsed a second time from that
        /// string.
        /// </summary>
        static JsonElement Part(Result result, string name)
        {
            Assert.Equal(1, result.Status);
            return Service.Rows(Service.Rows(result.Response).GetProperty(name).GetString());
        }

        int AddInspection(string vin)
        {
            // SCOPE_IDENTITY returns the id of the category row just inserted; adding the code to
            // the name keeps categories from different tests apart.
            category = Database.Int("insert into inspection_category(name) values(@p0); select SCOPE_IDENTITY();", "Brakes " + seed.Code);
            // Adds two parameters to the new category, one after the other, so their ids follow
            // each other.
            Database.Scalar("insert into inspection_parameter(name,cat) values('Pads',@p0); insert into inspection_parameter(name,cat) values('Discs',@p0);", category);
            Result result = Service.Post("api/Mobile/AddInspection", new { app_key = Service.AppKey, token = seed.Token, user_id = seed.UserId, vin = vin, maker = "Maker", model = "Model A", colour = "Red", mileage = "1200", regno = "R-1", engno = "E-1", fuel_type = "Petrol", years = "2020", username = "Inspector", device = "Tablet" });
            Assert.Equal(1, result.Status);
            // On success the response text is the id of the new inspection.
            return int.Parse(result.Response);
        }

        [Fact]
        public void TestDbGivesExcepRows()
        {
            Database.Scalar("insert into excep(message) values(@p0)", "Failure " + seed.Code);
            Assert.Contains("Failure " + seed.Code, Service.Get("api/Mobile/TestDb"));
        }

        [Fact]
        public void UpdatePasswordChecksTheOldPassword()
        {
            var stale = new { app_key = Service.AppKey, token = "old", user_id = seed.UserId, pass_old = Seed.Password, pass_new = "next" };
            // The token "old" is not the one issued to the seed, so the request is refused with
            // 403 before the password is checked.
            Assert.Equal(403, Service.Post("api/Mobile/UpdatePassword", stale).Status);

            var wrong = new { app_key = Service.AppKey, token = seed.Token, user_id = seed.UserId, pass_old = "wrong", pass_new = "next" };
            Assert.Equal("Old Password Not Matched", Service.Post("api/Mobile/UpdatePassword", wrong).Message);

            var right = new { app_key = Service.AppKey, token = seed.Token, user_id = seed.UserId, pass_old = Seed.Password, pass_new = "next" };
            Assert.Equal(1, Service.Post("api/Mobile/UpdatePassword", right).Status);
            // The stored password is encrypted, so it is decrypted before it is compared, and a
            // new login with it must then succeed.
            Assert.Equal("next", PasswordHashing.Decrypt((string)Database.Scalar("select USERS_PASS from Users where id=@p0", seed.Code)));
            Assert.Equal(1, seed.Login("next").Result.Status);
        }

        [Fact]
        public void AddVehicleSavesImageAndRefusesAnExistingVin()
        {
            string vin = AddVehicle();
            int code = Database.Int("select code from vehicle where vin=@p0", vin);
            // The image is written under src/Images/VehicleImages/<vehicle code>/main.jpg.
            Assert.True(File.Exists(Path.Combine(Database.Root, "src", "Images", "VehicleImages", code.ToString(), "main.jpg")));

            // The VIN is sent with spaces around it and is still reported as existing, so the
            // service trims it before the lookup.
            Result again = Service.Post("api/Mobile/AddVehicle", Vehicle(null, " " + vin + " ", "Model A"));
            Assert.Equal(-1, again.Status);
            Assert.Equal("Vin Number Already Exist", again.Message);

            // An empty image gives status 0 and no vehicle row is added.
            Result noImage = Service.Post("api/Mobile/AddVehicle", Vehicle(null, vin + "B", "Model A", ""));
            Assert.Equal(0, noImage.Status);
            Assert.Equal(0, Database.Int("select count(*) from vehicle where vin=@p0", vin + "B"));
        }

        [Fact]
        public void UpdateVehicleChangesTheVehicle()
        {
            string vin = AddVehicle();
            string code = Database.Int("select code from vehicle where vin=@p0", vin).ToString();
            Result result = Service.Post("api/Mobile/UpdateVehicle", Vehicle(code, vin, "Model B"));
            Assert.Equal(1, result.Status);
            Assert.Equal("Model B", Service.Rows(result.Response)[0].GetProperty("model").GetString());
        }

        [Fact]
        public void GetVinNumberListsAllVins()
        {
            string vin = AddVehicle();
            Result vins = Service.Post("api/Mobile/GetVinNumber", new { app_key = Service.AppKey, token = seed.Token, user_id = seed.UserId });
            Assert.Contains(Service.Rows(vins.Response).EnumerateArray(), row => row.GetProperty("vin").GetString() == vin);
        }

        [Fact]
        public void GetVehicleGivesTheVehicleToTheUsersTokenOnly()
        {
            string vin = AddVehicle();
            Result vehicle = Service.Post("api/Mobile/GetVehicle", Ask(vin, null));
            Assert.Equal("Model A", Service.Rows(vehicle.Response)[0].GetProperty("model").GetString());

            Result refused = Service.Post("api/Mobile/GetVehicle", new { app_key = Service.AppKey, token = "old", user_id = seed.UserId, vin = vin });
            Assert.Equal(403, refused.Status);
        }

        [Fact]
        public void AddInspectionWritesMasterDetailsAndLog()
        {
            int id = AddInspection(AddVehicle());
            // One detail row is expected for each category and parameter pair in the whole table,
            // not only the pairs this test added.
            int pairs = Database.Int("select count(*) from inspection_category ic inner join inspection_parameter ip on ic.id=ip.cat");
            Assert.Equal(pairs, Database.Int("select count(*) from inspection_detail where pidno=@p0", id));
            // The log row is linked to the master through its vno value and records the user name
            // sent with the request.
            Assert.Equal(1, Database.Int("select count(*) from Log l inner join inspection_master m on m.vno=l.Entry where m.id=@p0 and l.remarks='New Entry' and l.s_user='Inspector'", id));
        }

        [Fact]
        public void GetVehicleInfoGivesInspectionHistory()
        {
            string vin = AddVehicle();
            int id = AddInspection(vin);
            JsonElement history = Part(Service.Post("api/Mobile/GetVehicleInfo", Ask(vin, null)), "json_history");
            Assert.Equal(id, history[0].GetProperty("id").GetInt32());
            // A new inspection that has not been updated yet shows Stats as -1.
            Assert.Equal(-1, history[0].GetProperty("Stats").GetInt32());
        }

        [Fact]
        public void GetInspectionDetailGivesTheMaster()
        {
            string vin = AddVehicle();
            int id = AddInspection(vin);
            JsonElement master = Part(Service.Post("api/Mobile/GetInspectionDetail", Ask(vin, id.ToString())), "json_inspection");
            Assert.Equal(vin, master[0].GetProperty("chasis_no").GetString());
        }

        [Fact]
        public void GetInspectionFormGivesCategoriesAndParameters()
        {
            string vin = AddVehicle();
            int id = AddInspection(vin);
            Result result = Service.Post("api/Mobile/GetInpsectionForm", Ask(vin, id.ToString()));
            Assert.Contains(Part(result, "json_category").EnumerateArray(), row => row.GetProperty("id").GetInt32() == category);
            Assert.Contains(Part(result, "json_inspection_master").EnumerateArray(), row => row.GetProperty("name").GetString() == "Pads");
        }

        [Fact]
        public void UpdateInspectionSavesTheChecklist()
        {
            int id = AddInspection(AddVehicle());
            int first = Database.Int("select min(id) from inspection_parameter where cat=@p0", category);
            // The second entry takes the id first + 1, which relies on the two parameters added in
            // AddInspection having consecutive ids.
            string data = "[{\"cat\":" + category + ",\"parameter\":" + first + ",\"status\":\"OK\",\"remarks\":\"fine\"},{\"cat\":" + category + ",\"parameter\":" + (first + 1) + ",\"status\":\"Bad\",\"remarks\":\"worn\"}]";
            Result result = Service.Post("api/Mobile/UpdateInspection", new { app_key = Service.AppKey, token = seed.Token, user_id = seed.UserId, inspect_id = id.ToString(), inspect_code = id.ToString(), data = data, username = "Inspector", device = "Tablet" });
            Assert.Equal("Record Updated Successfully!!", result.Message);
            // Only the two posted checklist rows remain for the inspection, so the update replaces
            // the detail rows written when it was added.
            Assert.Equal(2, Database.Int("select count(*) from inspection_detail where pidno=@p0", id));
            Assert.Equal("worn", Database.Scalar("select remarks from inspection_detail where pidno=@p0 and istatus='Bad'", id));
            Assert.Equal(1, Database.Int("select count(*) from Log where Entry=@p0 and remarks='Modified Entry'", id));
        }

        [Fact]
        public void GetJobCardGivesAllLinesOrOneCategory()
        {
            string vin = AddVehicle();
            int id = AddInspection(vin);
            Database.Scalar("insert into Inspection_Order_Detail(inspection_id,cat_id,name,qty) values(@p0,1,'Pads',2); insert into Inspection_Order_Detail(inspection_id,cat_id,name,qty) values(@p0,2,'Oil',1);", id);
            var all = new { app_key = Service.AppKey, token = seed.Token, user_id = seed.UserId, inspection_no = id.ToString(), vin = vin, cat_id = "0" };
            // A cat_id of "0" returns every job-card line of the inspection, while "2" returns
            // only the line in that category.
            Assert.Equal(2, Part(Service.Post("api/Mobile/GetJobCard", all), "json_job_card").GetArrayLength());
            var one = new { app_key = Service.AppKey, token = seed.Token, user_id = seed.UserId, inspection_no = id.ToString(), vin = vin, cat_id = "2" };
            Assert.Equal("Oil", Part(Service.Post("api/Mobile/GetJobCard", one), "json_job_card").EnumerateArray().Single().GetProperty("name").GetString());
        }

        [Fact]
        public void GetInspectionImagesJoinsDemoImages()
        {
            string vin = AddVehicle();
            int id = AddInspection(vin);
            int demo = Database.Int("insert into inspection_images_demo(name,url) values('Front','/demo/front.jpg'); select SCOPE_IDENTITY();");
            // Links an image of the inspection to the new demo entry through image_id.
            Database.Scalar("insert into inspection_images(image_id,name,inspection_id,url) values(@p0,'front.jpg',@p1,'/img/front.jpg')", demo, id);
            JsonElement images = Part(Service.Post("api/Mobile/GetInspectionImages", Ask(vin, id.ToString())), "json_images");
            // The demo image appears as dm_id, joined with the inspection's own url.
            JsonElement row = images.EnumerateArray().Single(r => r.GetProperty("dm_id").GetInt32() == demo);
            Assert.Equal("/img/front.jpg", row.GetProperty("url").GetString());
        }
    }
}
