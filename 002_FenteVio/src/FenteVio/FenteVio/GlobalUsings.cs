// Shared classes that FenteVio uses by name from Dorletia: IniFile, Utility.log (through FenteVio's Utility),
// and MyNetworkUtility, which Backup.cs calls NetworkUtility.
global using Dorletia;
global using NetworkUtility = Dorletia.MyNetworkUtility;
