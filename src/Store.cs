/*
 * Keeps the agent's state in agent.json inside a given directory: paired connections, the server
 * list, two flags, and per-connection mail settings, KEP keys and seen receipt IDs. Tokens, mail
 * passwords and key bytes are encrypted with DPAPI for the current Windows user before writing and
 * decrypted on load. Mail, keys and receipts are indexed by a "server|workspaceId" string and
 * split back into fields when saved. Each mutator changes memory under the gate lock and then
 * calls Save, which rewrites the whole file. When agent.json does not exist yet, the server list
 * is taken once from a legacy config.json.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Talvenix.Agent{public class Store{static readonly byte[] Entropy=Encoding.UTF8.GetBytes("Talvenix.Agent.v1");
 /// <summary>
 /// Guards all the collections below; Save takes the same lock, so a file is never built from a
 /// half-applied change.
 /// </summary>
 readonly string file;readonly object gate=new object();
 List<Connection> connections=new List<Connection>();
 List<string> servers=new List<string>();
 bool autostartChosen;
 /// <summary>Фонові «Отримано вами …» лишаються непрочитаними, якщо увімкнено.</summary>
 bool keepReceiptsUnread;
 /// <summary>Пошта по з'єднанню — ключ Server|WorkspaceId.</summary>
 readonly Dictionary<string,MailSettings> mail=new Dictionary<string,MailSettings>();
 /// <summary>КЕП по з'єднанню — окремі записи за роллю, одна роль не затирає іншу.</summary>
 readonly Dictionary<string,List<KepKey>> kep=new Dictionary<string,List<KepKey>>();
 /// <summary>Квитанції про доставку, що їх агент уже обробив — щоб повторна доставка не множила листів.</summary>
 readonly Dictionary<string,List<string>> seenReceipts=new Dictionary<string,List<string>>();
 /// <summary>
 /// The file path must be set before Load, because the legacy migration inside Load calls Save.
 /// </summary>
 public Store(string dir){Directory.CreateDirectory(dir);file=Path.Combine(dir,"agent.json");Load(dir);}
 public string File{get{return file;}}
 public bool MigratedFromElectron{get;private set;}
 /// <summary>
 /// Set only by the legacy migration: the number of connections found in config.json, none of which
 /// are imported.
 /// </summary>
 public int LostElectronConnections{get;private set;}
 public static string DefaultDir(){return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"Talvenix Agent");}
 /// <summary>
 /// The result is base64 so it fits in a JSON string, and only the same Windows user on this
 /// machine can decrypt it.
 /// </summary>
 static string Protect(string s){return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s),Entropy,DataProtectionScope.CurrentUser));}
 /// <summary>
 /// Any failure gives null: bad base64, another user's data, altered bytes or null input.
 /// </summary>
 static string Unprotect(string b64){try{return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(b64),Entropy,DataProtectionScope.CurrentUser));}catch{return null;}}
 void Load(string dir){var ser=new JavaScriptSerializer();
  if(System.IO.File.Exists(file)){try{var root=ser.Deserialize<Dictionary<string,object>>(System.IO.File.ReadAllText(file,Encoding.UTF8));
   // A connection whose token cannot be decrypted is skipped entirely, so a file moved to another
   // user loses all its connections. An entry without an id gets a fresh GUID.
   foreach(var c in Json.List(root,"connections")){var tok=Unprotect(Json.Str(c,"tokenEnc"));if(tok==null)continue;
    connections.Add(new Connection{Id=Json.Str(c,"id")??Guid.NewGuid().ToString(),Server=Json.Str(c,"server"),WorkspaceId=Json.Long(c,"workspaceId"),WorkspaceName=Json.Str(c,"workspaceName"),
     Username=Json.Str(c,"username"),DeviceId=Json.Long(c,"deviceId"),Token=tok,PairedAt=Json.Str(c,"pairedAt"),LastOkAt=Json.Str(c,"lastOkAt"),LastError=Json.Str(c,"lastError"),Pending=Json.Bool(c,"pending")});}
   // Missing settings give an empty server list and both flags false, so receipts are marked read
   // by default.
   var s=Json.Obj(root,"settings");servers=Json.Strings(s,"servers").ToList();autostartChosen=Json.Bool(s,"autostartChosen");keepReceiptsUnread=Json.Bool(s,"keepReceiptsUnread");
   // An entry with no server or with workspace 0 is dropped, because 0 is what Json.Long returns
   // for a missing or bad value.
   foreach(var m in Json.List(root,"mail")){var srv=Json.Str(m,"server");var wsp=Json.Long(m,"workspaceId");if(srv==null||wsp==0)continue;
    var encs=Json.Str(m,"passwordEnc");
    // Ports are read as long and narrowed to int. A password that fails to decrypt becomes null
    // while the rest of the settings are kept.
    mail[MailKey(srv,wsp)]=new MailSettings{Address=Json.Str(m,"address"),Provider=Json.Str(m,"provider"),SmtpHost=Json.Str(m,"smtpHost"),SmtpPort=(int)Json.Long(m,"smtpPort"),
     SmtpSecurity=Json.Str(m,"smtpSecurity"),ImapHost=Json.Str(m,"imapHost"),ImapPort=(int)Json.Long(m,"imapPort"),Login=Json.Str(m,"login"),
     Password=encs!=null?Unprotect(encs):null,CheckedAt=Json.Str(m,"checkedAt"),LastError=Json.Str(m,"lastError")};}
   foreach(var q in Json.List(root,"receiptsSeen")){var srv=Json.Str(q,"server");var wsp=Json.Long(q,"workspaceId");if(srv!=null&&wsp!=0)seenReceipts[MailKey(srv,wsp)]=Json.Strings(q,"ids").ToList();}
   // A key record with no encrypted blob is skipped.
   foreach(var k in Json.List(root,"kep")){var srv=Json.Str(k,"server");var wsp=Json.Long(k,"workspaceId");var encs=Json.Str(k,"keyEnc");if(srv==null||wsp==0||encs==null)continue;
    // The decrypted text is the base64 of the key bytes, which is decoded on the next line.
    var key=Unprotect(encs);if(key==null)continue;
    var mk=MailKey(srv,wsp);if(!kep.ContainsKey(mk))kep[mk]=new List<KepKey>();
    kep[mk].Add(new KepKey{Role=Json.Str(k,"role"),Key=Convert.FromBase64String(key),FileName=Json.Str(k,"fileName"),Owner=Json.Str(k,"owner"),Title=Json.Str(k,"title"),Org=Json.Str(k,"org"),
     Edrpou=Json.Str(k,"edrpou"),Drfo=Json.Str(k,"drfo"),IssuerCN=Json.Str(k,"issuerCN"),Serial=Json.Str(k,"serial"),ValidFrom=Json.Str(k,"validFrom"),ValidTo=Json.Str(k,"validTo"),AddedAt=Json.Str(k,"addedAt"),CheckedAt=Json.Str(k,"checkedAt")});}
   }catch{}
   // Once agent.json exists the legacy file is never read, even if parsing threw part-way; the
   // catch keeps whatever was loaded before the error.
   return;}
  // Перший запуск нового сховища: спадкований config.json зі старої версії — міграція по можливості.
  var legacy=Path.Combine(dir,"config.json");
  // With neither file present the store starts empty, and nothing is written until the first
  // change.
  if(!System.IO.File.Exists(legacy))return;
  try{var old=ser.Deserialize<Dictionary<string,object>>(System.IO.File.ReadAllText(legacy,Encoding.UTF8));
   // Only the server list is carried over. Save creates agent.json, so the migration runs a single
   // time; any error leaves the store empty.
   var s=Json.Obj(old,"settings");servers=Json.Strings(s,"servers").ToList();LostElectronConnections=Json.List(old,"connections").Count();MigratedFromElectron=true;Save();}catch{}}
 /// <summary>Атомарний запис — через тимчасовий файл і заміну: збій посеред запису не залишить порожнього сховища з токенами.</summary>
 public void Save(){Dictionary<string,object> root;
  // The lock also covers the file write, so two concurrent saves cannot both write the same .tmp
  // file.
  lock(gate)
  {root=new Dictionary<string,object>
    {{"connections",connections.Select(c=>new Dictionary<string,object>{
      {"id",c.Id},{"server",c.Server},{"workspaceId",c.WorkspaceId},{"workspaceName",c.WorkspaceName},{"username",c.Username},{"deviceId",c.DeviceId},
      {"tokenEnc",Protect(c.Token)},{"pairedAt",c.PairedAt},{"lastOkAt",c.LastOkAt},{"lastError",c.LastError},{"pending",c.Pending}}).ToList()},
     {"settings",new Dictionary<string,object>{{"servers",servers.ToList()},{"autostartChosen",autostartChosen},{"keepReceiptsUnread",keepReceiptsUnread}}},
     {"mail",mail.Select(kv=>new Dictionary<string,object>{
      {"server",ServerOf(kv.Key)},{"workspaceId",WorkspaceOf(kv.Key)},
      {"address",kv.Value.Address},{"provider",kv.Value.Provider},{"smtpHost",kv.Value.SmtpHost},{"smtpPort",kv.Value.SmtpPort},{"smtpSecurity",kv.Value.SmtpSecurity},
      {"imapHost",kv.Value.ImapHost},{"imapPort",kv.Value.ImapPort},{"login",kv.Value.Login},
      {"passwordEnc",string.IsNullOrEmpty(kv.Value.Password)?null:Protect(kv.Value.Password)},
      {"checkedAt",kv.Value.CheckedAt},{"lastError",kv.Value.LastError}}).ToList()},
     {"receiptsSeen",seenReceipts.Select(kv=>new Dictionary<string,object>{
      {"server",ServerOf(kv.Key)},{"workspaceId",WorkspaceOf(kv.Key)},{"ids",kv.Value.ToList()}}).ToList()},
     {"kep",kep.SelectMany(kv=>kv.Value.Select(k=>new Dictionary<string,object>{
      {"server",ServerOf(kv.Key)},{"workspaceId",WorkspaceOf(kv.Key)},{"role",k.Role},
      {"keyEnc",Protect(Convert.ToBase64String(k.Key))},{"fileName",k.FileName},{"owner",k.Owner},{"title",k.Title},{"org",k.Org},{"edrpou",k.Edrpou},{"drfo",k.Drfo},
      {"issuerCN",k.IssuerCN},{"serial",k.Serial},{"validFrom",k.ValidFrom},{"validTo",k.ValidTo},{"addedAt",k.AddedAt},{"checkedAt",k.CheckedAt}})).ToList()}};
  // The file is written to a .tmp file beside it first, so a crash mid-write leaves the previous
  // agent.json intact.
  var tmp=file+".tmp";
  System.IO.File.WriteAllText(tmp,new JavaScriptSerializer().Serialize(root),new UTF8Encoding(false));
  // Replace swaps the files when the target exists; Move handles the very first write, where
  // Replace would fail.
  if(System.IO.File.Exists(file))System.IO.File.Replace(tmp,file,null);else System.IO.File.Move(tmp,file);
  }
 }
 public List<Connection> Connections(){lock(gate)return connections.ToList();}
 public Connection Find(string server,long workspaceId){lock(gate)return connections.FirstOrDefault(c=>c.Server==server&&c.WorkspaceId==workspaceId);}
 /// <summary>
 /// Connections are identified by server plus workspace. Re-pairing keeps the old Id so callers
 /// holding it still find the connection, and the new object replaces the old one at the end of the
 /// list.
 /// </summary>
 public Connection Upsert(Connection conn){lock(gate){var old=connections.FirstOrDefault(c=>c.Server==conn.Server&&c.WorkspaceId==conn.WorkspaceId);conn.Id=old!=null?old.Id:Guid.NewGuid().ToString();connections.RemoveAll(c=>c==old);connections.Add(conn);}Save();return conn;}
 /// <summary>
 /// For an unknown id the patch is not called, but the file is still saved.
 /// </summary>
 public void Update(string id,Action<Connection> patch){lock(gate){var c=connections.FirstOrDefault(x=>x.Id==id);if(c!=null)patch(c);}Save();}
 public void Remove(string id){lock(gate)connections.RemoveAll(c=>c.Id==id);Save();}
 public List<string> Servers(){lock(gate)return servers.ToList();}
 /// <summary>
 /// Duplicates are removed with exact, case-sensitive comparison, and the first occurrence keeps
 /// its position.
 /// </summary>
 public void SetServers(IEnumerable<string> list){lock(gate)servers=list.Distinct().ToList();Save();}
 /// <summary>
 /// For example, server "srv" with workspace 42 gives "srv|42".
 /// </summary>
 static string MailKey(string server,long workspaceId){return server+"|"+workspaceId.ToString(CultureInfo.InvariantCulture);}
 /// <summary>
 /// LastIndexOf splits at the final bar, so "a|b|42" gives server "a|b".
 /// </summary>
 static string ServerOf(string key){return key.Substring(0,key.LastIndexOf('|'));}
 static long WorkspaceOf(string key){return long.Parse(key.Substring(key.LastIndexOf('|')+1),CultureInfo.InvariantCulture);}
 /// <summary>Пошта з'єднання; null — не увімкнено.</summary>
 public MailSettings GetMail(string server,long workspaceId){lock(gate){MailSettings m;return mail.TryGetValue(MailKey(server,workspaceId),out m)?m.Copy():null;}}
 /// <summary>null — пошту за з'єднанням вимкнено.</summary>
 public void SetMail(string server,long workspaceId,MailSettings m){lock(gate){if(m==null)mail.Remove(MailKey(server,workspaceId));else mail[MailKey(server,workspaceId)]=m.Copy();}Save();}
 /// <summary>Скільки інших з'єднань налаштовано на ту саму адресу пошти (без урахування регістру).</summary>
 public int MailUsersExcept(string address,string server,long workspaceId){var key=MailKey(server,workspaceId);var a=(address??"").Trim();
  // Addresses are trimmed and compared case-insensitively. A null address counts as "", so it
  // matches other entries that have no address.
  lock(gate)return mail.Count(kv=>kv.Key!=key&&string.Equals((kv.Value.Address??"").Trim(),a,StringComparison.OrdinalIgnoreCase));}
 /// <summary>Пошта інших з'єднань — пари (назва компанії — адреса, копія налаштувань).</summary>
 public List<KeyValuePair<string,MailSettings>> OtherMail(string server,long workspaceId){var key=MailKey(server,workspaceId);
  // Mail entries whose connection is gone are still listed and labelled by workspace number
  // instead of name.
  lock(gate)return mail.Where(kv=>kv.Key!=key).Select(kv=>{var c=connections.FirstOrDefault(x=>MailKey(x.Server,x.WorkspaceId)==kv.Key);
   var name=c!=null&&c.WorkspaceName!=null?c.WorkspaceName:"Компанія #"+WorkspaceOf(kv.Key);return new KeyValuePair<string,MailSettings>(name+" — "+kv.Value.Address,kv.Value.Copy());}).ToList();}
 /// <summary>Усі ключі КЕП з'єднання — копії.</summary>
 public List<KepKey> GetKeys(string server,long workspaceId){List<KepKey> l;lock(gate)return kep.TryGetValue(MailKey(server,workspaceId),out l)?l.Select(k=>k.Copy()).ToList():new List<KepKey>();}
 /// <summary>Ключ за роллю — заміняє попередній ключ тієї ж ролі, одна роль не затирає іншу.</summary>
 public void SetKey(string server,long workspaceId,KepKey key){var sk=MailKey(server,workspaceId);
  // Roles are compared exactly, and a copy is stored so the caller's later edits do not reach the
  // store.
  lock(gate){if(!kep.ContainsKey(sk))kep[sk]=new List<KepKey>();kep[sk].RemoveAll(k=>k.Role==key.Role);kep[sk].Add(key.Copy());}Save();}
 public void RemoveKey(string server,long workspaceId,string role){var sk=MailKey(server,workspaceId);List<KepKey> l;
  // An emptied list is removed so no empty key group is written out. The file is saved even when
  // nothing matched.
  lock(gate){if(kep.TryGetValue(sk,out l)){l.RemoveAll(k=>k.Role==role);if(l.Count==0)kep.Remove(sk);}}Save();}
 /// <summary>ID квитанцій, що їх агент уже обробив — щоб повторна доставка не множила їх.</summary>
 public HashSet<string> SeenReceipts(string server,long workspaceId){List<string> l;lock(gate)return new HashSet<string>(seenReceipts.TryGetValue(MailKey(server,workspaceId),out l)?l:new List<string>());}
 public void AddSeenReceipts(string server,long workspaceId,IEnumerable<string> ids){var sk=MailKey(server,workspaceId);
  // Duplicates are skipped with a linear search, and the list is capped at 5000 by dropping the
  // oldest IDs from the front: 4990 stored plus 20 new gives 5010, so the first 10 are removed.
  lock(gate){List<string> l;if(!seenReceipts.TryGetValue(sk,out l))seenReceipts[sk]=l=new List<string>();foreach(var id in ids)if(!l.Contains(id))l.Add(id);if(l.Count>5000)l.RemoveRange(0,l.Count-5000);}Save();}
 public bool AutostartChosen{get{return autostartChosen;}}
 /// <summary>
 /// The choice can only be set to true; nothing here clears it.
 /// </summary>
 public void ChooseAutostart(){autostartChosen=true;Save();}
 /// <summary>Чи позначати фонові «Отримано вами …» прочитаними; за замовчуванням — так.</summary>
 public bool MarkReceiptsRead{get{return !keepReceiptsUnread;}set{keepReceiptsUnread=!value;Save();}}}}
