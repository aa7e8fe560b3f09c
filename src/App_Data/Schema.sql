-- The tables and views that the controllers' SQL and DbFile.VerifyAccount use (SQL Server T-SQL).

-- Sales app
CREATE TABLE province (code INT PRIMARY KEY, Name NVARCHAR(100));
CREATE TABLE city (code INT PRIMARY KEY, Name NVARCHAR(100), pcode INT);
CREATE VIEW Zone AS SELECT code AS id, Name FROM city;
CREATE TABLE supervisor (code INT PRIMARY KEY, Name NVARCHAR(100), city INT);
CREATE TABLE SO (CODE INT PRIMARY KEY, Name NVARCHAR(100), pass NVARCHAR(200), token NVARCHAR(100), Supervisor INT);
-- Users: the sales officers as both apps' password changes see them, so that a new password is the one Login reads.
CREATE VIEW Users AS SELECT CODE AS id, Name, pass AS Pass, CODE AS USERS, pass AS USERS_PASS FROM SO;
CREATE TABLE mobile_log (id INT IDENTITY(1,1) PRIMARY KEY, users INT, u_type NVARCHAR(10), edate DATETIME, m_model NVARCHAR(100), m_manufact NVARCHAR(100), m_brand NVARCHAR(100));
CREATE TABLE Town (code INT IDENTITY(1,1) PRIMARY KEY, id AS (code), CCode INT, Zone INT, Name NVARCHAR(100), EDATE DATETIME, ACTIVE BIT, name_urdu NVARCHAR(100));
CREATE TABLE so_town (so INT, town INT);
CREATE TABLE Addres (code INT IDENTITY(1,1) PRIMARY KEY, address1 NVARCHAR(200), address2 NVARCHAR(200), phone NVARCHAR(50), mobile NVARCHAR(50), city INT, email NVARCHAR(100));
CREATE TABLE Transport (code INT IDENTITY(1,1) PRIMARY KEY, id AS (code), Name NVARCHAR(100), Active BIT, addres INT, name_urdu NVARCHAR(100), url NVARCHAR(200));
CREATE TABLE trans_profile (trans_code INT, town_code INT);
CREATE TABLE Customer (id INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(100), Account_Title NVARCHAR(100), Contact1 NVARCHAR(50), Contact2 NVARCHAR(50), Addres NVARCHAR(200), Users INT, Town INT, Transport INT, Opening_Date DATETIME, image_url NVARCHAR(200));
CREATE VIEW ac AS SELECT id AS acode, Name AS Title, Town AS town, Users AS so FROM Customer;
CREATE TABLE Product (id INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(100), rate DECIMAL(18,2));
CREATE TABLE OrderMaster (id INT IDENTITY(1,1) PRIMARY KEY, orderno INT, users INT, zone INT, town INT, customer INT, transport INT, edate DATETIME, total_qty DECIMAL(18,2), total_amount DECIMAL(18,2));
CREATE TABLE OrderDetail (id INT IDENTITY(1,1) PRIMARY KEY, pid INT, product INT, qty DECIMAL(18,2), rate DECIMAL(18,2), amount DECIMAL(18,2));

-- Inspection app
CREATE TABLE excep (id INT IDENTITY(1,1) PRIMARY KEY, message NVARCHAR(MAX), edate DATETIME);
CREATE TABLE vehicle (code INT PRIMARY KEY, vin NVARCHAR(50), maker NVARCHAR(50), model NVARCHAR(50), colour NVARCHAR(50), mileage NVARCHAR(50), fuel_type NVARCHAR(50), years NVARCHAR(10), engno NVARCHAR(50), regno NVARCHAR(50), edate DATETIME, img NVARCHAR(100), name NVARCHAR(100), phone NVARCHAR(50), mobile NVARCHAR(50), addres NVARCHAR(200));
CREATE TABLE inspection_master (id INT IDENTITY(1,1) PRIMARY KEY, vno INT, reg_no NVARCHAR(50), model NVARCHAR(50), mileage DECIMAL(18,2), chasis_no NVARCHAR(50), colour NVARCHAR(50), make NVARCHAR(50), fuel_type NVARCHAR(50), variant NVARCHAR(50), years NVARCHAR(10), tr_type NVARCHAR(10), eng_no NVARCHAR(50), ins_date DATETIME, charges DECIMAL(18,2), paid DECIMAL(18,2), balance DECIMAL(18,2), customer NVARCHAR(100), contactno NVARCHAR(50), comments NVARCHAR(500), acode INT, itype NVARCHAR(10), stats INT, pay_date DATETIME, ent_no INT, created_by NVARCHAR(50));
CREATE TABLE inspection_category (id INT IDENTITY(1,1) PRIMARY KEY, name NVARCHAR(100));
CREATE TABLE inspection_parameter (id INT IDENTITY(1,1) PRIMARY KEY, name NVARCHAR(100), cat INT);
CREATE TABLE inspection_detail (id INT IDENTITY(1,1) PRIMARY KEY, pidno INT, inspection_master INT, inpection_parameter INT, istatus NVARCHAR(50), remarks NVARCHAR(500));
CREATE TABLE Inspection_Order_Detail (id INT IDENTITY(1,1) PRIMARY KEY, inspection_id INT, cat_id INT, name NVARCHAR(100), qty DECIMAL(18,2), rate DECIMAL(18,2), amount DECIMAL(18,2));
CREATE TABLE Inspection_Invoice_Master (id INT IDENTITY(1,1) PRIMARY KEY, inspection_id INT, invoice_no INT, clkdate DATETIME, amtnet DECIMAL(18,2));
CREATE TABLE Ledger (id INT IDENTITY(1,1) PRIMARY KEY, entryno INT, edate DATETIME, acode INT, remarks NVARCHAR(200), debit DECIMAL(18,2), credit DECIMAL(18,2));
CREATE TABLE Log (id INT IDENTITY(1,1) PRIMARY KEY, Entry INT, type NVARCHAR(10), edate DATETIME, s_user NVARCHAR(100), l_user NVARCHAR(100), remarks NVARCHAR(200), data NVARCHAR(MAX), users_id NVARCHAR(50));
CREATE TABLE inspection_images_demo (id INT IDENTITY(1,1) PRIMARY KEY, name NVARCHAR(100), url NVARCHAR(200));
CREATE TABLE inspection_images (id INT IDENTITY(1,1) PRIMARY KEY, image_id INT, name NVARCHAR(100), inspection_id INT, url NVARCHAR(200));
