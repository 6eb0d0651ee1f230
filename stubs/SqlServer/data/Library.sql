-- Sample database "Library" of the SQL Server stand-in, for running and testing Quick Data Viewer.
CREATE TABLE Books (Id INTEGER PRIMARY KEY, Title TEXT, AuthorId INTEGER, Year INTEGER, Rating REAL);
INSERT INTO Books VALUES (1, 'Dune', 1, 1965, 4.3), (2, 'Neuromancer', 2, 1984, 3.9), (3, 'Anathem', 3, 2008, 4.1);
CREATE TABLE Authors (Id INTEGER PRIMARY KEY, Name TEXT);
INSERT INTO Authors VALUES (1, 'Frank Herbert'), (2, 'William Gibson'), (3, 'Neal Stephenson');
CREATE VIEW RecentBooks AS SELECT Title, Year FROM Books WHERE Year >= 2000;
