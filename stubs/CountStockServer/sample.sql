-- Sample stock list for the CountStock server stand-in, with the tables that the app's clsData reads.
-- Turned into the stock list file by: sqlite3 stock.sqlite < sample.sql
CREATE TABLE Locations (Description TEXT);
INSERT INTO Locations VALUES ('Shop'), ('Storeroom'), ('Warehouse');
CREATE TABLE Stock (ID INTEGER PRIMARY KEY, StockID TEXT, StockCode TEXT, StockBarcode TEXT, StockName TEXT, Size TEXT,
    Packaging TEXT, Department TEXT, CostPrice REAL, SellPrice REAL, Qty INTEGER);
INSERT INTO Stock VALUES
    (1, 'S001', 'COLA', '5449000000996', 'Cola Can', '330ml', 'Can', 'Drinks', 0.45, 0.99, 120),
    (2, 'S002', 'COLA', '5449000054227', 'Cola Bottle', '1.5l', 'Bottle', 'Drinks', 0.8, 1.79, 40),
    (3, 'S003', 'BREAD', '0012345678905', 'White Bread', '800g', 'Loaf', 'Bakery', 0.6, 1.25, 25),
    (4, 'S004', 'MILK', '5000112548167', 'Whole Milk', '1l', 'Bottle', 'Dairy', 0.55, 1.1, 60),
    (5, 'S005', 'SOAP', '4005808837557', 'Hand Soap', '250ml', 'Pump', 'Household', 1.2, 2.49, 15);
