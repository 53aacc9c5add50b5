/*
 * Builds ODBC and OLE DB connection strings for file databases (Access, Excel, dBASE, Paradox),
 * DSNs and UDL files by inserting the given values verbatim into fixed templates. It also maps a
 * connection string back to a TDbType using substring tests. MakeConnString chooses a builder from
 * the file extension. An empty extension is treated as a machine DSN name, and an unrecognised
 * extension yields null.
 */
using System;
using JalveLia.DotNetHelpers;
using JalveLia.Types;

namespace JalveLia.ConnectionStrings {

    public static class TAdoConnectionStrings {

        public static TDbType DbTypeFromConnString(string connString) {

            // The tests run on a lowercased copy in a fixed order, and the first match wins:
            // driver names first, then file extensions followed by ';', then the MSDASQL provider.
            // The Excel test omits the closing ")}" so that the multi-extension driver from
            // MakeExcelXConnString also matches. Output of MakeAccessConnString maps to dbtAccess
            // even though it also contains provider=msdasql;.
            var lowercase = connString.ToLower();
			if (lowercase.Contains("driver={microsoft access driver (*.mdb)}")) return TDbType.dbtAccess;
			else if (lowercase.Contains("driver={microsoft excel driver (*.xls")) return TDbType.dbtExcel;
			else if (lowercase.Contains("driver={microsoft dbase driver (*.dbf)}")) return TDbType.dbtDBase;
			else if (lowercase.Contains("driver={microsoft paradox driver (*.db)")) return TDbType.dbtParadox;
			else if (lowercase.Contains(".mdb;")) return TDbType.dbtAccess;
			else if (lowercase.Contains(".xls;")) return TDbType.dbtExcel;
			else if (lowercase.Contains(".dbf;")) return TDbType.dbtDBase;
			else if (lowercase.Contains(".db;")) return TDbType.dbtParadox;
			else if (lowercase.Contains("provider=msdasql;")) return TDbType.dbtSql;
			else return TDbType.dbtUnknown;
        }
        
        public static string MakeAccessConnString(string fn, string uid, string pwd) {
			var Path = SysUtils.ExtractFilePath(fn);
			// An empty or null uid falls back to "Admin". The password is written twice, quoted
			// under Password and plain under Pwd.
			var UID = string.IsNullOrEmpty(uid)? "Admin": uid;
			var conString =
				"Provider=MSDASQL;" +
				"Password="+'"' + pwd + '"' + ";"+
				"Persist Security Info=True;" +
				"DRIVER={Microsoft Access Driver (*.mdb)};" + 
                "DBQ=" + fn + ";" + 
				"DefaultDir=" + Path + ";" + 
                "DriverId=281;" + 
                "Exclusive=0;" + 
                "Uid=" + UID + ";" + 
				"Pwd="+pwd+";" ;
			return conString;
		}
		
        // WITHOUT MDAC
		public static string MakeAccessConnString2(string fn, string uid, string pwd) {
			var UID = string.IsNullOrEmpty(uid)? "Admin": uid;
			var conString = "DRIVER={Microsoft Access Driver (*.mdb)};DBQ=" + fn + ";Uid=" + UID + ";Pwd="+pwd+";";
			return conString;
		}
		
		// OLEDB CONNECT
		public static string MakeAccessConnString3(string fn, string uid, string pwd) {
			var UID = string.IsNullOrEmpty(uid)? "Admin": uid;
			var conString =
				"Provider=Microsoft.Jet.OLEDB.4.0;" +
                "Data Source=" + fn + ";" +
                "User Id=" + UID + ";" +
				"Password="+pwd+";";
			return conString;
		}
		
		public static string MakeConnString(string s, string uid, string pwd) {
			string conString = null;
			var ext = SysUtils.ExtractFileExt(s).ToLower();
			// The extension is lowercased, so ".MDB" matches too, and ".shp" goes to the dBASE
			// builder. Any other non-empty extension leaves the result null. Only a name with no
			// extension goes to MakeMachineDsnConnString.
			if (ext == ".mdb" || ext == ".mde") { conString = MakeAccessConnString(s, uid, pwd); }
			else if (ext == ".xls")             { conString = MakeExcelConnString(s, uid, pwd); }
            else if (ext == ".xlsx")            { conString = MakeExcelXConnString(s, uid, pwd); }
            else if (ext == ".xlsm")            { conString = MakeExcelXConnString(s, uid, pwd); }
            else if (ext == ".xlsb")            { conString = MakeExcelXConnString(s, uid, pwd); }
			else if (ext == ".dbf" || ext == ".shp"){conString = MakeDbfConnString(s, uid, pwd); }
			else if (ext == ".db")              { conString = MakeParadoxConnString(s, uid, pwd); }
			else if (ext == ".dsn")             { conString = MakeFileDsnConnString(s, uid, pwd); }
			else if (ext == ".udl")             { conString = MakeUDLConnString(s, uid, pwd); }
			else if (ext is not { Length: 0 })  {/*nop : don't know this type*/ }
			else                                { conString = MakeMachineDsnConnString(s, uid, pwd); }
			return conString;
		}
		
		public static string MakeDbfConnString(string fn, string uid, string pwd) {
			var Path = SysUtils.ExtractFilePath(fn);
			// Unlike the Access and Excel builders, DBQ here is the file's folder rather than the
			// file, and uid is used as given, with no "Admin" default.
			var conString =
				"Provider=MSDASQL;" +
				"Password="+'"' + pwd + '"' + ";"+
				"Persist Security Info=True;" +
				"DRIVER={Microsoft dBASE Driver (*.dbf)};" + 
				"Extended Properties=dBASE IV;" +
				"DBQ=" + Path + ";" + 
				"DefaultDir=" + Path + ";" + 
                "DriverId=277;" + 
                "Exclusive=0;" + 
                "Uid=" + uid + ";" + 
				"Pwd="+pwd+";" ;
			return conString;
		}
		
		public static string MakeExcelConnString(string fn, string uid, string pwd) {
			var Path = SysUtils.ExtractFilePath(fn);
			var conString = 
				"Provider=MSDASQL;" +
				"Password="+'"' + pwd + '"' + ";"+
				"Persist Security Info=True;" +
				"DRIVER={Microsoft Excel Driver (*.xls)};" + 
                "DBQ=" + fn + ";" + 
                "DefaultDir=" + Path + ";" + 
                "DriverId=790;" + 
                "Exclusive=0;" + 
                "Uid=" + uid + ";" + 
				"Pwd="+pwd+";" ;
			return conString;
		}
		
		public static string MakeExcelXConnString(string fn, string uid, string pwd) {
			var Path = SysUtils.ExtractFilePath(fn);
			var conString = 
				"Provider=MSDASQL;" +
				"Password="+'"' + pwd + '"' + ";"+
				"Persist Security Info=True;" +
				"DRIVER={Microsoft Excel Driver (*.xls, *.xlsx, *.xlsm, *.xlsb)};" + 
                "DBQ=" + fn + ";" + 
                "DefaultDir=" + Path + ";" + 
                "Exclusive=0;" + 
                "Uid=" + uid + ";" + 
				"Pwd="+pwd+";" ;
			return conString;
		}
		
		public static string MakeFileDsnConnString(string fn, string uid, string pwd) {
			var conString =
                "FILEDSN=" + fn + ";" +
                "Password="+'"' + pwd + '"' + ";" +
                "Uid=" + uid + ";" + 
                "Pwd="+pwd+";";
			return conString;
		}
		
		/// <summary>
		/// dsn is a data source name rather than a file. Persist Security Info is False here,
		/// unlike in the file-based builders.
		/// </summary>
		public static string MakeMachineDsnConnString(string dsn, string uid, string pwd) {
			var conString =
				"Provider=MSDASQL;" +
				"Password="+'"' + pwd + '"' + ";"+
                "Persist Security Info=False;" +
                "Data Source=" + dsn + ";" +
                "Uid=" + uid + ";" + 
				"Pwd="+pwd+";";
			return conString;
		}

		public static string MakeParadoxConnString(string fn, string uid, string pwd) {
			var Path = SysUtils.ExtractFilePath(fn);
			// DBQ is the folder, as in the dBASE builder.
			var conString =
				"Provider=MSDASQL;" +
				"Password="+'"' + pwd + '"' + ";"+
				"Persist Security Info=True;" +
                "DRIVER={Microsoft Paradox Driver (*.db)};" +
                "DBQ=" + Path + ";" + 
                "DefaultDir=" + Path + ";" + 
                "DriverId=538;" + 
                "Exclusive=0;" + 
                "Uid=" + uid + ";" + 
				"Pwd="+pwd+";" ;
			return conString;
		}

		public static string MakeUDLConnString(string fn, string uid, string pwd) {
			var conString = "File Name=" + fn + ";Uid=" + uid + ";Pwd="+pwd+";";
			return conString;
		}
    }

}
