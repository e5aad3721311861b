// Registers the PostgreSQL ODBC driver and the "tm" data source in the registry as the Windows ODBC installer and
// administrator would (Mono keeps the registry in files). Run by scripts/setup.sh with Mono's csharp.
using Microsoft.Win32;

var odbc = Registry.LocalMachine.CreateSubKey(@"Software\ODBC");
odbc.CreateSubKey(@"ODBCINST.INI\ODBC Drivers").SetValue("PostgreSQL Unicode", "Installed");
odbc.CreateSubKey(@"ODBCINST.INI\PostgreSQL Unicode").SetValue("DriverODBCVer", "03.51");
odbc.CreateSubKey(@"ODBC.INI\ODBC Data Sources").SetValue("tm", "PostgreSQL Unicode");
var dsn = odbc.CreateSubKey(@"ODBC.INI\tm");
dsn.SetValue("Servername", "localhost");
dsn.SetValue("Database", "tm");
odbc.Close();
