CREATE TABLE retail (billdatetime datetime, Sklad int, SCash nvarchar(8), billnumber nchar(18), quantity numeric(15,3), price numeric(15,2), paytype nchar(2), operator nvarchar(15), flag int, IDDocSale int, IDDocRet int, IDNom int);
CREATE TABLE RetPay (Id int, BillNumber nchar(18));
CREATE TABLE RetCardData (RetPayID int);
