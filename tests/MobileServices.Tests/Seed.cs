/*
 * Builds an isolated, logged-in sales officer in the database. A new code from Database.NewCode is
 * the key of its province, city, supervisor and SO row; a town, a transport and a product are then
 * inserted and linked to it. Tests pass UserInfo as the credentials every route expects and call
 * Customer to add customers in the seed's town.
 */
using System;
using System.IO;

namespace MobileServices.Tests
{
    // A sales officer with a province, city, supervisor, town, transport and product of its own, logged in.
    public class Seed
    {
        public const string Password = "secret";
        /// <summary>
        /// Image payload sent as Image to the add routes.
        /// </summary>
        public const string Png = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

        public int Code;
        public int Town;
        public int Transport;
        public int Product;
        /// <summary>
        /// Replaced whenever a test logs in again, so later calls use the latest token.
        /// </summary>
        public string Token;

        public string UserId { get { return Code.ToString(); } }
        /// <summary>
        /// Built anew on each read, so it always carries the current Token.
        /// </summary>
        public object UserInfo { get { return new { UserId = UserId, Token = Token, App_Key = Service.AppKey }; } }

        public static Seed SalesOfficer()
        {
            Seed seed = new Seed { Code = Database.NewCode() };
            string pass = PasswordHashing.Encrypt(Password);
            // @p0 serves as the code in all four tables, so the city points to the province and
            // the supervisor to the city by the same number.
            Database.Scalar("insert into province(code,Name) values(@p0,@p1); insert into city(code,Name,pcode) values(@p0,@p2,@p0);"
                + " insert into supervisor(code,Name,city) values(@p0,'Supervisor',@p0);"
                + " insert into SO(CODE,Name,pass,Supervisor) values(@p0,'Officer',@p3,@p0);",
                seed.Code, "Province " + seed.Code, "City " + seed.Code, pass);
            // SCOPE_IDENTITY returns the generated town id; CCode and Zone are both the officer's
            // code.
            seed.Town = Database.Int("insert into Town(CCode,Zone,Name,ACTIVE) values(@p0,@p0,@p1,1); select SCOPE_IDENTITY();", seed.Code, "Town " + seed.Code);
            seed.Transport = Database.Int("insert into Transport(Name,Active) values(@p0,1); select SCOPE_IDENTITY();", "Transport " + seed.Code);
            // so_town links officer to town and trans_profile links town to transport; the product
            // id is what the batch returns.
            seed.Product = Database.Int("insert into so_town(so,town) values(@p0,@p1); insert into trans_profile(trans_code,town_code) values(@p2,@p1);"
                + " insert into Product(Name,rate) values(@p3,10); select SCOPE_IDENTITY();", seed.Code, seed.Town, seed.Transport, "Product " + seed.Code);
            seed.Token = seed.Login(Password).Token;
            return seed;
        }

        public Login Login(string pass)
        {
            Result result = Service.Post("Login", new { Email = UserId, Pass = pass, App_Key = Service.AppKey, Device_Key = "device", Model = "M1", Manufacturar = "Maker", Brand = "Brand" });
            // A token is read from the first row only when Status is 1; a failed login leaves it
            // null.
            return new Login { Result = result, Token = result.Status == 1 ? Service.Rows(result.Response)[0].GetProperty("Token").GetString() : null };
        }

        public int Customer(string name)
        {
            return Database.Int("insert into Customer(Name,Account_Title,Users,Town) values(@p0,@p0,@p1,@p2); select SCOPE_IDENTITY();", name, Code, Town);
        }

        public static string ImagePath(string folder, int id)
        {
            // Where the add routes save images, under
            // Database.Root/src/Images/<folder>/<id>/<id>.jpg.
            return Path.Combine(Database.Root, "src", "Images", folder, id.ToString(), id + ".jpg");
        }
    }

    public class Login
    {
        public Result Result;
        public string Token;
    }
}
