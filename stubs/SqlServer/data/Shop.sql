-- Sample database "Shop" of the SQL Server stand-in, for running and testing Quick Data Viewer.
CREATE TABLE "Prices [EUR]" (Product TEXT, Price REAL, Stock INTEGER);
INSERT INTO "Prices [EUR]" VALUES ('Tea', 3.5, 120), ('Coffee', 7.25, 80), ('Cocoa', 4.0, 0);
CREATE TABLE Customers (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, City TEXT);
INSERT INTO Customers VALUES (1, 'Ada Lovelace', 'London'), (2, 'Grace Hopper', 'New York'), (3, 'Alan Turing', NULL);
CREATE VIEW LondonCustomers AS SELECT Name FROM Customers WHERE City = 'London';
CREATE VIEW InStock AS SELECT Product, Price FROM "Prices [EUR]" WHERE Stock > 0;
