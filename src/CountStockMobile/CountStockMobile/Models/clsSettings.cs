/*
 * Static fields hold state shared across the app: server location, identifiers, connection
 * strings, the current code, stock item and capture page, and two flags. Most start null or zero
 * until something assigns them.
 */
using CountStockMobile.Views;
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CountStockMobile.Models
{
    static class clsSettings
    {
        public static string strServerAddress;
        public static int intServerPort;
        public static string strGUID;
        public static string strDataConnectionString;
        public static string strSettingsConnectionString;
        public static CaptureStock frmCaptureStock;
        public static string strCode;
        public static clsStockItem siDetails;
        public static bool boolisAuthenticated = true;
        /// <summary>
        /// Resolved once, when the class is first initialized.
        /// </summary>
        public static string strDocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        public static bool boolIsCreatingStocktake = false;
    }
}
