/*
 * Installs and removes a per-user native-messaging bridge. Install copies embedded payload files
 * into a folder under local application data, writes a host manifest and HKCU registry entries,
 * then adds rate aliases to every .vpf voice profile under the 2025 and 2026 profile folders. Each
 * alias is recorded in installation.json before it is written, so Uninstall can later remove
 * exactly those keys through RemoveAliases. Profile writes use the Win32 private-profile API, and
 * only during install do they fall back to a COM call when a file is locked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Reflection;

public sealed class AliasEntry{public string File{get;set;}public string Section{get;set;}public string Key{get;set;}public string Value{get;set;}}
/// <summary>
/// Product is a fixed tag; LoadState rejects any record whose tag differs or whose Aliases list is
/// null.
/// </summary>
public sealed class InstallState{public string Product{get;set;}public List<AliasEntry> Aliases{get;set;}public InstallState(){Product="ZvocniPodnapisi";Aliases=new List<AliasEntry>();}}
public static class SetupCore
{
 /// <summary>
 /// AliasPrefix plus a rate forms each alias key, and RemoveAliases repeats this prefix literally
 /// in its regex, so both must change together.
 /// </summary>
 public const string Host="com.example.zvocni_podnapisi", Version="0.4.2", AliasPrefix="ZvocniSubtitleRate";
 public const string NativeKey=@"Software\Google\Chrome\NativeMessagingHosts\com.example.zvocni_podnapisi",UninstallKey=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZvocniPodnapisi";
 public static readonly string Folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZvocniPodnapisi");
 public static readonly string ProfileRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),@"Freedom Scientific\JAWS");
 static readonly System.Web.Script.Serialization.JavaScriptSerializer Json=new System.Web.Script.Serialization.JavaScriptSerializer();
 /// <summary>
 /// UTF-8 without a byte-order mark, used for both the state file and the manifest.
 /// </summary>
 static readonly System.Text.Encoding Utf8=new System.Text.UTF8Encoding(false);
 /// <summary>
 /// Payload[0] must stay the bridge executable, because the manifest's path points at it.
 /// </summary>
 public static readonly string[] Payload={"ZvocniPodnapisiBridge-0.4.2.exe","nvdaControllerClient.dll","NVDA-LICENSE.txt","THIRD-PARTY.txt","Navodila.html","privacy.html"};

 [DllImport("kernel32.dll",EntryPoint="WritePrivateProfileString",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool WritePrivateProfileString(string section,string key,string value,string file);
 [DllImport("kernel32.dll",EntryPoint="GetPrivateProfileString",CharSet=CharSet.Unicode)] static extern uint GetPrivateProfileString(string section,string key,string fallback,System.Text.StringBuilder value,uint size,string file);
 public static string ReadIni(string file,string section,string key){var sb=new System.Text.StringBuilder(2048);GetPrivateProfileString(section,key,"\u0001",sb,(uint)sb.Capacity,file);return sb.ToString()=="\u0001"?null:sb.ToString();}

 static object jaws;
 public static string JawsIniCall(string file,string section,string key,string value)
 {
  // A null value becomes "", matching what the script call writes.
  string[] args={file,section,key,value??""};
  // Quotes, CR and LF would break the quoted string literals assembled below, so they are rejected
  // before anything is built.
  foreach(var a in args)if(a.IndexOf('"')>=0||a.IndexOf('\r')>=0||a.IndexOf('\n')>=0)throw new InvalidDataException("Neveljaven zapis glasovnega profila.");
  return "IniWriteString(\""+section+"\",\""+key+"\",\""+(value??"")+"\",\""+file+"\",1)";
 }
 public static void WriteIni(string file,string section,string key,string value,bool allowJaws)
 {
  if(!WritePrivateProfileString(section,key,value,file))
  {
   int err=Marshal.GetLastWin32Error();
   // Only error 32 takes the COM route, and only when the caller allows it and a value is being
   // set; deletions (null) never use it.
   if(err!=32||!allowJaws||value==null)throw new IOException("Glasovni profil je zaklenjen ali ni zapisljiv ("+err+").");
   // The COM object is created once and cached in jaws for later calls.
   if(jaws==null)jaws=Activator.CreateInstance(Type.GetTypeFromProgID("FreedomSci.JawsApi",true));
   if(!Convert.ToBoolean(jaws.GetType().InvokeMember("RunFunction",BindingFlags.InvokeMethod,null,jaws,new object[]{JawsIniCall(file,section,key,value)})))throw new IOException("JAWS ni sprejel glasovne različice.");
  }
  // Every write is read back: for a deletion (value null) ReadIni must return null, otherwise the
  // stored text must match exactly.
  if(ReadIni(file,section,key)!=value)throw new IOException("Zapisa glasovne različice ni bilo mogoče potrditi.");
 }
 public static string[] Languages(string file)
 {
  // Captures the prefix of each "[X-Global]" header at line start, case-insensitively; for example
  // "[abc-Global]" yields "abc". Prefixes containing a hyphen, quote or bracket are not matched,
  // and duplicates are removed.
  return Regex.Matches(File.ReadAllText(file),@"(?im)^\[([^\]\r\n""-]+)-Global\]").Cast<Match>().Select(m=>m.Groups[1].Value).Distinct().ToArray();
 }

 public static void SaveState(string folder,InstallState state)
 {
  // Writing to a ".new" file and then replacing or moving it keeps installation.json from being
  // left half-written.
  string path=Path.Combine(folder,"installation.json");string tmp=path+".new";
  File.WriteAllText(tmp,Json.Serialize(state),Utf8);
  if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);
 }
 public static InstallState LoadState(string folder)
 {
  // No record yields an empty state, but a record that exists and is malformed throws rather than
  // being overwritten.
  string path=Path.Combine(folder,"installation.json");if(!File.Exists(path))return new InstallState();
  var s=Json.Deserialize<InstallState>(File.ReadAllText(path));
  if(s==null||s.Product!="ZvocniPodnapisi"||s.Aliases==null)throw new InvalidDataException("Neveljaven zapis prejšnje namestitve.");
  return s;
 }
 /// <summary>
 /// Returns 1 when the file has at least one language section and 0 otherwise, so the caller's
 /// total counts prepared files, not aliases.
 /// </summary>
 public static int AddProfile(string file,string backupDir,InstallState state,Action save,bool allowJaws)
 {
  var languages=Languages(file);
  if(languages.Length==0)return 0;
  // A GUID-prefixed name with overwrite disabled makes each run keep its own backup.
  Directory.CreateDirectory(backupDir);string backup=Path.Combine(backupDir,Guid.NewGuid().ToString("N")+"-"+Path.GetFileName(file));File.Copy(file,backup,false);
  // Sixteen rates per language: 50, 60, …, 200.
  foreach(var lang in languages)for(int rate=50;rate<=200;rate+=10)
  {
   // For example, rate=50 gives "*|0|-50%", rate=100 gives "*|0|0%" and rate=200 gives "*|0|100%".
   string section=lang+"-Voice Aliases",key=AliasPrefix+rate,value="*|0|"+(rate-100)+"%";
   string current=ReadIni(file,section,key);
   // A key that already holds this exact value is skipped. A different value aborts this file and
   // keeps the user's value, though aliases already written remain.
   if(current!=null){if(current!=value)throw new IOException("Obstoječa glasovna različica "+key+" ima drugačno vrednost; ohranjena je.");continue;}
   // The entry is recorded and saved before the write, so an interrupted run still leaves a record
   // Uninstall can act on; duplicates are not added twice.
   if(!state.Aliases.Any(a=>a.File==file&&a.Section==section&&a.Key==key)){state.Aliases.Add(new AliasEntry{File=file,Section=section,Key=key,Value=value});save();}
   WriteIni(file,section,key,value,allowJaws);
  }
  return 1;
 }
 public static bool IsWithin(string file,string root)
 {
  // Appending the separator stops a sibling such as "C:\ab" from counting as inside "C:\a"; the
  // root itself is not counted as within.
  return Path.GetFullPath(file).StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
 }
 public static List<string> RemoveAliases(InstallState state,string allowedRoot,bool allowJaws)
 {
  var problems=new List<string>();
  // Iterates over a copy because successful entries are removed from the list inside the loop.
  foreach(var a in state.Aliases.ToArray())
  {
   // Entries outside the allowed root, not .vpf, with an unexpected key or with the wrong section
   // suffix are reported and kept in the state untouched.
   if(!IsWithin(a.File,allowedRoot)||Path.GetExtension(a.File).ToLowerInvariant()!=".vpf"||!Regex.IsMatch(a.Key,@"^ZvocniSubtitleRate(50|60|70|80|90|100|110|120|130|140|150|160|170|180|190|200)$")||!a.Section.EndsWith("-Voice Aliases",StringComparison.Ordinal)){problems.Add("Neveljaven zapis profila je bil preskočen.");continue;}
   // A key is deleted only if it still holds the recorded value; a changed or missing file just
   // drops the entry. If deletion throws, the entry stays for a later run.
   try{if(File.Exists(a.File)&&ReadIni(a.File,a.Section,a.Key)==a.Value)WriteIni(a.File,a.Section,a.Key,null,allowJaws);state.Aliases.Remove(a);}
   catch(Exception ex){problems.Add(Path.GetFileName(a.File)+": "+ex.Message);}
  }
  return problems.Distinct().ToList();
 }
 /// <summary>
 /// Walks from path up through its ancestors while they remain strictly inside local application
 /// data, rejecting any existing directory that is a reparse point.
 /// </summary>
 static void CheckDirectory(string path){for(var d=new DirectoryInfo(path);d!=null&&IsWithin(d.FullName,Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));d=d.Parent)if(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Namestitvena pot je preusmerjena. Izberi običajno uporabniško mapo.");}
 public static string Install()
 {
  if(!Environment.Is64BitOperatingSystem)throw new PlatformNotSupportedException("Povezava je namenjena 64-bitnim Windows.");
  // The state is loaded early so aliases recorded by an earlier install are kept.
  CheckDirectory(Folder);Directory.CreateDirectory(Folder);var state=LoadState(Folder);
  foreach(var name in Payload)
  {
   string target=Path.Combine(Folder,name);if(File.Exists(target)&&(File.GetAttributes(target)&FileAttributes.ReparsePoint)!=0)throw new IOException("Neveljavna preusmerjena datoteka: "+name);
   using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload."+name))
   {
    if(s==null)throw new InvalidDataException("Manjka namestitvena datoteka: "+name);
    // A file is rewritten only when it is missing or its bytes differ from the embedded resource.
    using(var ms=new MemoryStream()){s.CopyTo(ms);var bytes=ms.ToArray();if(!File.Exists(target)||!File.ReadAllBytes(target).SequenceEqual(bytes))File.WriteAllBytes(target,bytes);}
   }
  }
  string here=Assembly.GetExecutingAssembly().Location,uninstaller=Path.Combine(Folder,"Odstrani.exe");
  // The running executable is copied as the uninstaller unless it already runs from that path.
  if(!String.Equals(here,uninstaller,StringComparison.OrdinalIgnoreCase))File.Copy(here,uninstaller,true);
  string manifest=Path.Combine(Folder,"com.example.zvocni_podnapisi.json");
  var manifestData=new{name=Host,description="Zvočni podnapisi – lokalna povezava z JAWS in NVDA",path=Path.Combine(Folder,Payload[0]),type="stdio",allowed_origins=new[]{SubtitleBridge.Origin}};
  File.WriteAllText(manifest,Json.Serialize(manifestData),Utf8);
  // The 64-bit HKCU view is used, matching the 64-bit check above.
  using(var baseKey=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,RegistryView.Registry64))
  {
   using (var k=baseKey.CreateSubKey(NativeKey))k.SetValue("",manifest,RegistryValueKind.String);
   using (var k=baseKey.CreateSubKey(UninstallKey))
   {
    k.SetValue("DisplayName","Zvočni podnapisi – povezava z bralnikom");k.SetValue("DisplayVersion",Version);k.SetValue("Publisher","Jana Novak");k.SetValue("InstallLocation",Folder);k.SetValue("UninstallString","\""+uninstaller+"\" /uninstall");
    k.SetValue("URLInfoAbout","https://zvocni-podnapisi.example/");k.SetValue("NoModify",1,RegistryValueKind.DWord);k.SetValue("NoRepair",1,RegistryValueKind.DWord);
   }
  }
  // The record is saved before any profile is touched, because Uninstall refuses to run without
  // installation.json.
  SaveState(Folder,state);
  int count=0;var problems=new List<string>();string[] years={"2025","2026"};
  foreach(var year in years)
  {
   string profileDir=Path.Combine(ProfileRoot,year,@"Settings\VoiceProfiles");if(!Directory.Exists(profileDir))continue;
   foreach(var file in Directory.GetFiles(profileDir,"*.vpf"))
   {
    // Each file is handled on its own, so one failure is listed and the rest continue; backups are
    // grouped by year.
    try{count+=AddProfile(file,Path.Combine(Folder,"Varnostne-kopije",year),state,()=>SaveState(Folder,state),true);}
    catch(Exception ex){problems.Add(Path.GetFileName(file)+": "+ex.Message);}
   }
  }
  string msg="Lokalna povezava je nameščena za trenutnega uporabnika.\r\n\r\nV Chromu namesti Zvočne podnapise iz Spletne trgovine Chrome. Nato v meniju razširitve označi Posebna hitrost samo za podnapise in izberi Preizkusi hitrost.\r\n\r\nPripravljenih glasovnih profilov JAWS: "+count+". ";
  msg+=count>0?"JAWS naj ponovno naloži glasovni profil. Po potrebi ga sam ponovno zaženi, ko ti ustreza. Namestitev ga ni ustavila.":"Če uporabljaš JAWS, najprej shrani svoj glasovni profil v JAWS 2025/2026, nato ponovi to namestitev.";
  if(problems.Count>0)msg+="\r\n\r\nNekaterih profilov ni bilo mogoče pripraviti. Za te profile posebna hitrost še ni pripravljena. Zapri JAWS šele, ko lahko varno nadaljuješ z drugim bralnikom, in ponovi namestitev:\r\n"+String.Join("\r\n",problems);
  return msg+"\r\n\r\nMapo in varnostne kopije najdeš tukaj: "+Folder;
 }
 public static string Uninstall()
 {
  CheckDirectory(Folder);
  // Without the record, nothing is removed at all.
  if(!File.Exists(Path.Combine(Folder,"installation.json")))throw new IOException("Zapis namestitve ni bil najden. Nič ni bilo odstranjeno.");
  var state=LoadState(Folder);
  // Uninstall passes allowJaws=false, so locked profiles are reported instead of being written
  // through COM.
  var problems=RemoveAliases(state,ProfileRoot,false);
  // Saving the reduced state leaves only the failed entries for a rerun.
  SaveState(Folder,state);
  using(var baseKey=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,RegistryView.Registry64))
  using(var k=baseKey.OpenSubKey(NativeKey))if(k!=null&&String.Equals(Convert.ToString(k.GetValue("")),Path.Combine(Folder,"com.example.zvocni_podnapisi.json"),StringComparison.OrdinalIgnoreCase))baseKey.DeleteSubKeyTree(NativeKey,false);
  foreach(var name in Payload.Concat(new[]{"com.example.zvocni_podnapisi.json"}))
  {
   try{File.Delete(Path.Combine(Folder,name));}
   catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException){problems.Add("Datoteka je še v uporabi: "+name+". Zapri Chrome in ponovno zaženi odstranitev.");}
  }
  // The uninstall entry survives while problems remain, so the uninstaller stays reachable for
  // another run.
  if(problems.Count==0){using(var baseKey=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,RegistryView.Registry64))baseKey.DeleteSubKeyTree(UninstallKey,false);}
  if(problems.Count>0)return "Povezava s Chromom je izključena, odstranjevanje pa še ni povsem zaključeno. Običajne nastavitve glasov so ohranjene.\r\n\r\n"+String.Join("\r\n",problems)+"\r\n\r\nZaklenjene profile odstraniš s ponovnim zagonom tega programa, ko JAWS ne uporablja teh datotek. Varnostne kopije ostanejo v: "+Folder;
  return "Povezava s Chromom in dodane glasovne različice so odstranjene. Običajne nastavitve glasov so ohranjene.\r\n\r\nVarnostne kopije, zapis namestitve in ta odstranjevalni program ostanejo v mapi "+Folder+". Razširitev lahko ločeno odstraniš v Chromu.";
 }
}
