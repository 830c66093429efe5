/*
 * Reads and writes SQLite files through Microsoft.Data.Sqlite. There are three kinds of database:
 * per-stocktake files holding a Stock table, a settings database holding a single row with server
 * address, port and device GUID, and the database at clsSettings.strDataConnectionString with
 * Stock and Locations tables. Each method opens its own connection, runs its query and closes the
 * connection, so the only state shared between calls is the static connection strings and fields
 * of clsSettings. CreateNewStockFile returns the connection string that AddStocktakeRecord and
 * ReadStocktakeFile later need. Row reads go through DataTableToStockItem, and errors caught
 * inside the try blocks come back as an empty string, a message, null or zero rather than as
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Data.Sqlite;
using CountStockMobile.Models;
using System.Data;
using System.IO;

namespace CountStockMobile.Services
{
    class clsData
    {

        /// <summary>
        /// Builds the path Documents/Stocktakes/&lt;location&gt;/&lt;yyyyMMdd&gt;
        /// &lt;name&gt;.sqlite, creates the Stock table there and returns the connection string, or
        /// "" when opening or creating the table fails.
        /// </summary>
        public static string CreateNewStockFile(string strStocktakeName, string strLocation)
        {
            // Directory creation sits outside the try, so an invalid location name throws to the
            // caller instead of returning "".
            Directory.CreateDirectory(clsSettings.strDocumentsPath + @"/Stocktakes/" + strLocation);
            // Opening the connection creates the file when it is missing. Using the same name and
            // location twice on one day reuses the same file, and IF NOT EXISTS keeps its existing
            // rows.
            string strDataConnectionString = "Data Source=" + clsSettings.strDocumentsPath + @"/Stocktakes/" + strLocation + "/" + DateTime.Now.ToString("yyyyMMdd") + " " + strStocktakeName + ".sqlite";

            try
            {
                using (SqliteConnection connection = new SqliteConnection(strDataConnectionString))
                {
                    connection.Open();

                    // ID is declared INTEGER PRIMARY KEY, so SQLite assigns it on insert. The
                    // three code columns default to '', so searches on them never meet NULL.
                    SqliteCommand cmdCreateTable = new SqliteCommand(
                        "CREATE TABLE IF NOT EXISTS Stock (" +
                        "ID INTEGER PRIMARY KEY, " +
                        "StockID TEXT NOT NULL DEFAULT '', " +
                        "StockCode TEXT NOT NULL DEFAULT '', " +
                        "StockBarcode TEXT NOT NULL DEFAULT '', " +
                        "StockName TEXT, " +
                        "Size TEXT, " +
                        "Packaging TEXT, " +
                        "Department TEXT, " +
                        "CostPrice REAL, " +
                        "SellPrice REAL, " +
                        "Qty INTEGER " +
                        ")", connection);
                    cmdCreateTable.ExecuteNonQuery();
                    cmdCreateTable.Dispose();
                    connection.Close();
                    connection.Dispose();

                }
                return strDataConnectionString;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Returns "" on success and the exception message on failure, so callers treat any
        /// non-empty result as an error. ID is left out so SQLite numbers the row.
        /// </summary>
        public static string AddStocktakeRecord(string strStockID, string strStockCode, string strStockBarcode,
            string strStockName, string strSize, string strPackaging, string strDepartment, double dblCostPrice,
            double dblSellPrice, int intQty, string strConnectionString)
        {
            try
            {
                using (SqliteConnection connection = new SqliteConnection(strConnectionString))
                {
                    connection.Open();
                    SqliteCommand cmdInsertRecord = new SqliteCommand(
                        "INSERT INTO Stock (StockID, StockCode, StockBarcode, StockName, Size, Packaging, Department, " +
                        "CostPrice, SellPrice, Qty) " +
                        "VALUES (@strStockID,@strStockCode,@strStockBarcode,@strStockName,@strSize, @strPackaging," +
                        "@strDepartment,@dblCostPrice,@dblSellPrice,@intQty); ", connection);
                    // The parameter names have no @ prefix; Microsoft.Data.Sqlite still binds them
                    // to the @-prefixed placeholders in the SQL.
                    cmdInsertRecord.Parameters.Add(new SqliteParameter("strStockID", strStockID));
                    cmdInsertRecord.Parameters.Add(new SqliteParameter("strStockCode", strStockCode));
                    cmdInsertRecord.Parameters.Add(new SqliteParameter("strStockBarcode", strStockBarcode));
                    cmdInsertRecord.Parameters.Add(new SqliteParameter("strStockName", strStockName));
                    cmdInsertRecord.Parameters.Add(new SqliteParameter("strSize", strSize));
                    cmdInsertRecord.Parameters.Add(new SqliteParameter("strPackaging", strPackaging));
                    cmdInsertRecord.Parameters.Add(new SqliteParameter("strDepartment", strDepartment));
                    cmdInsertRecord.Parameters.Add(new SqliteParameter("dblCostPrice", dblCostPrice));
                    cmdInsertRecord.Parameters.Add(new SqliteParameter("dblSellPrice", dblSellPrice));
                    cmdInsertRecord.Parameters.Add(new SqliteParameter("intQty", intQty));
                    cmdInsertRecord.ExecuteNonQuery();
                    cmdInsertRecord.Dispose();
                    connection.Close();
                    connection.Dispose();

                }
                return "";
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
                return ex.Message;
            }
        }

        /// <summary>
        /// Returns every Stock row of the given file; without ORDER BY the row order is up to
        /// SQLite. Returns null on any error, so callers must tell null apart from an empty list.
        /// </summary>
        public static List<clsStockItem> ReadStocktakeFile(string strConnectionString)
        {
            try
            {
                using (SqliteConnection connection = new SqliteConnection(strConnectionString))
                {
                    connection.Open();

                    // DataTableToStockItem reads columns by position, so this column order must
                    // stay the same as in the other SELECTs that feed it.
                    SqliteCommand cmdGetStock = new SqliteCommand(
                        "SELECT ID, StockID, StockCode, StockBarcode, StockName, Size, Packaging, Department, " +
                        "CostPrice, SellPrice, Qty FROM Stock", connection);
                    SqliteDataReader reader = cmdGetStock.ExecuteReader();
                    // Load copies the whole result set into memory, which lets the reader and
                    // connection be closed before the rows are converted.
                    DataTable dtItems = new DataTable();
                    dtItems.Load(reader);
                    reader.Close();
                    reader.Dispose();
                    cmdGetStock.Dispose();
                    connection.Close();
                    connection.Dispose();
                    return DataTableToStockItem(dtItems);

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Can be called on every start. The table is created only if missing, and INSERT OR IGNORE
        /// with the fixed ID 1 adds the default row only the first time, so the address, port and
        /// GUID stored earlier are kept. Returns "" or the exception message.
        /// </summary>
        public static string CreateSettingsFile()
        {
            try
            {
                using (SqliteConnection conn = new SqliteConnection(clsSettings.strSettingsConnectionString))
                {
                    conn.Open();
                    SqliteCommand cmdCreateTable = new SqliteCommand(
                        "CREATE TABLE IF NOT EXISTS Settings (ID INTEGER PRIMARY KEY, ServerAddress TEXT DEFAULT '0.0.0.0'," +
                        "ServerPort INTEGER DEFAULT 5000, GUID TEXT NOT NULL)", conn);
                    cmdCreateTable.ExecuteNonQuery();
                    SqliteCommand cmdInsertSetting = new SqliteCommand(
                        "INSERT OR IGNORE INTO Settings (ID,ServerAddress,ServerPort,GUID) VALUES (1,@strServerAddress,@intServerPort,@strGUID)", conn);
                    cmdInsertSetting.Parameters.Add(new SqliteParameter("strServerAddress", "0.0.0.0"));
                    cmdInsertSetting.Parameters.Add(new SqliteParameter("intServerPort", 5000));
                    // A new GUID is made on every call, but it is stored only when row 1 does not
                    // exist yet, so the device GUID stays fixed after the first run.
                    cmdInsertSetting.Parameters.Add(new SqliteParameter("strGUID", Guid.NewGuid().ToString()));
                    cmdInsertSetting.ExecuteNonQuery();
                    conn.Close();
                }
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Copies row 1 into the clsSettings static fields. If the row is missing the loop body
        /// never runs, the fields keep their earlier values, and "" is still returned. If
        /// CreateSettingsFile has not run, the missing table makes the SELECT fail and its message
        /// is returned.
        /// </summary>
        public static string ReadSettingsFile()
        {
            try
            {
                using (SqliteConnection conn = new SqliteConnection(clsSettings.strSettingsConnectionString))
                {
                    conn.Open();
                    SqliteCommand cmdSelect = new SqliteCommand("SELECT ServerAddress, ServerPort, GUID FROM Settings WHERE ID = 1 ", conn);
                    SqliteDataReader reader = cmdSelect.ExecuteReader();
                    while (reader.Read())
                    {
                        clsSettings.strServerAddress = reader.GetString(0);
                        clsSettings.intServerPort = reader.GetInt32(1);
                        clsSettings.strGUID = reader.GetString(2);
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "";
        }

        /// <summary>
        /// Changes only address and port in row 1 and leaves the GUID alone. It does not update
        /// clsSettings, so ReadSettingsFile must run again to pick up the new values. If row 1 is
        /// absent nothing is changed and "" is still returned.
        /// </summary>
        public static string WriteSettingsFile(string strServerAddress, int intServerPort)
        {
            try
            {
                using (SqliteConnection conn = new SqliteConnection(clsSettings.strSettingsConnectionString))
                {
                    conn.Open();
                    SqliteCommand cmdUpdate = new SqliteCommand("UPDATE Settings SET ServerAddress = @strServerAddress, " +
                        "ServerPort = @intServerPort WHERE ID = 1", conn);
                    cmdUpdate.Parameters.Add(new SqliteParameter("strServerAddress", strServerAddress));
                    cmdUpdate.Parameters.Add(new SqliteParameter("intServerPort", intServerPort));
                    cmdUpdate.ExecuteNonQuery();
                    conn.Close();
                }
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Never returns null: on an error it logs and returns whatever names were read before the
        /// failure, possibly none.
        /// </summary>
        public static List<string> GetLocations()
        {
            List<string> lLocations = new List<string>();
            try
            {
                using (SqliteConnection conn = new SqliteConnection(clsSettings.strDataConnectionString))
                {
                    conn.Open();
                    SqliteCommand cmdSelect = new SqliteCommand("Select Description FROM Locations ORDER BY Description", conn);
                    using (var reader = cmdSelect.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            lLocations.Add(reader.GetString(0));
                        }
                    }
                    cmdSelect.Dispose();
                    conn.Close();
                    conn.Dispose();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return lLocations;
        }

        /// <summary>
        /// Opening the connection is outside the try, so a failure to open throws to the caller,
        /// while a failing query returns 0.
        /// </summary>
        public static int CountStockItems()
        {
            string strSql = "SELECT COUNT(*) FROM Stock;";
            using (SqliteConnection oConn = new SqliteConnection(clsSettings.strDataConnectionString))
            {
                oConn.Open();
                try
                {
                    var oCmd = new SqliteCommand(strSql, oConn)
                    {
                        CommandType = System.Data.CommandType.Text
                    };
                    // COUNT(*) comes back as a 64-bit integer, and Convert.ToInt32 narrows it to
                    // int.
                    var i = Convert.ToInt32(oCmd.ExecuteScalar());
                    oCmd.Dispose();
                    oConn.Close();
                    oConn.Dispose();
                    return i;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    oConn.Close();
                    oConn.Dispose();
                    return 0;
                }
            }
        }

        /// <summary>
        /// Maps columns 0 to 10 by position to a clsStockItem. A NULL field becomes "" through
        /// ToString, so text fields get "", an ID that does not parse becomes -1, and prices and
        /// quantity become 0. intRowID is the 1-based position in this result and has nothing to do
        /// with the database ID: the third row returned gets 3 whatever its ID is.
        /// </summary>
        private static List<clsStockItem> DataTableToStockItem(DataTable dtItems)
        {
            List<clsStockItem> lStockItems = new List<clsStockItem>();
            int intRowCount = 1;
            foreach (DataRow row in dtItems.Rows)
            {
                if (!int.TryParse(row[0].ToString(), out int intID))
                {
                    intID = -1;
                }
                clsStockItem oSI = new clsStockItem();
                oSI.intID = intID;
                oSI.strStockID = row[1].ToString();
                oSI.strStockCode = row[2].ToString();
                oSI.strBarcode = row[3].ToString();
                oSI.strStockName = row[4].ToString();
                oSI.strSize = row[5].ToString();
                oSI.strPackaging = row[6].ToString();
                oSI.strDepartment = row[7].ToString();
                if (!double.TryParse(row[8].ToString(), out double dblCostPrice))
                {
                    dblCostPrice = 0;
                }
                oSI.dblCostPrice = dblCostPrice;
                if (!double.TryParse(row[9].ToString(), out double dblSellPrice))
                {
                    dblSellPrice = 0;
                }
                oSI.dblSellPrice = dblSellPrice;
                if (!int.TryParse(row[10].ToString(), out int intQty))
                {
                    intQty = 0;
                }
                oSI.intQty = intQty;
                oSI.intRowID = intRowCount;
                intRowCount++;
                lStockItems.Add(oSI);
            }
            return lStockItems;
        }

        /// <summary>
        /// Exact match of one search value against StockID, StockCode or StockBarcode, using
        /// SQLite's default case-sensitive comparison. Returns an empty list when nothing matches
        /// and null on an error.
        /// </summary>
        public static List<clsStockItem> SearchIDCodeBarcode (string strSearch)
        {
            List<clsStockItem> lStockItems = new List<clsStockItem>();
            try
            {
                using (SqliteConnection conn = new SqliteConnection(clsSettings.strDataConnectionString))
                {
                    conn.Open();
                    SqliteCommand cmdSelect = new SqliteCommand(
                        "SELECT ID, StockID, StockCode, StockBarcode, StockName, Size, Packaging, Department, " +
                        "CostPrice, SellPrice, Qty FROM Stock WHERE StockID = @strSearch OR StockCode = @strSearch " +
                        "OR StockBarcode = @strSearch", conn);
                    cmdSelect.Parameters.Add(new SqliteParameter("strSearch", strSearch));
                    SqliteDataReader reader = cmdSelect.ExecuteReader();
                    DataTable dtItems = new DataTable();
                    dtItems.Load(reader);
                    cmdSelect.Dispose();
                    conn.Close();
                    conn.Dispose();
                    lStockItems = DataTableToStockItem(dtItems);
                   

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return null;
            }
            return lStockItems;
        }

        /// <summary>
        /// Wraps the search in % so it matches anywhere inside any of seven text columns; for
        /// example "cola" becomes "%cola%" and matches "Coca-Cola", because SQLite's LIKE ignores
        /// ASCII case. A % or _ typed by the user acts as a wildcard. Returns null on an error.
        /// </summary>
        public static List<clsStockItem> SearchAllStock(string strSearch)
        {
            strSearch = "%" + strSearch + "%";
            try
            {
                string strSQL;

                using (SqliteConnection connection = new SqliteConnection(clsSettings.strDataConnectionString))
                {
                    connection.Open();
                    // An empty or null search leaves only "%%", so the whole table is returned
                    // sorted by name. The parameter is still added in that case even though this
                    // SQL does not use it.
                    if (strSearch == "%%")
                    {
                        strSQL =
                            "SELECT ID, StockID, StockCode, StockBarcode, StockName, Size, Packaging, Department, " +
                            "CostPrice, SellPrice, Qty FROM Stock ORDER BY StockName";

                    }
                    else
                    {
                        strSQL =
                            "SELECT ID, StockID, StockCode, StockBarcode, StockName, Size, Packaging, Department, " +
                            "CostPrice, SellPrice, Qty FROM Stock WHERE StockID LIKE @strSearch OR StockCode LIKE " +
                            "@strSearch OR StockBarcode LIKE @strSearch OR StockName LIKE @strSearch OR Size LIKE @strSearch " +
                            "OR Packaging LIKE @strSearch OR Department LIKE @strSearch ORDER BY StockName";
                    }
                    SqliteCommand cmdSelect = new SqliteCommand(strSQL, connection);
                    cmdSelect.Parameters.Add(new SqliteParameter("strSearch", strSearch));
                    SqliteDataReader reader = cmdSelect.ExecuteReader();
                    DataTable dtItems = new DataTable();
                    dtItems.Load(reader);
                    reader.Close();
                    reader.Dispose();
                    cmdSelect.Dispose();
                    connection.Close();
                    connection.Dispose();
                    return DataTableToStockItem(dtItems);

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return null;
        }
    }
}
