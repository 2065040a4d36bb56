/*
 * Edits launcher settings in a modal dialog, and keeps the server's managed add-ons up to date and
 * removes chosen add-ons. A settings edit works on a JSON deep copy, so the caller's object
 * changes only when the dialog returns OK. A managed update downloads a catalogue, checks its size
 * and hash, resolves dependencies with AddonSelection, and hands only the matching files to an
 * Engine rooted at Interface/AddOns. Removal runs in order: InstalledCatalog marks what is on disk
 * and merges TOC dependencies, Plan adds dependants, and Remove moves the folders into a new
 * recovery folder, undoing earlier moves if a later one fails.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace TalveNex{public class SettingsWindow:Form{public Settings Value;private TextBox client=new TextBox(),url=new TextBox(),realm=new TextBox(),port=new TextBox(),world=new TextBox(),worldPort=new TextBox(),locale=new TextBox(),key=new TextBox();private ComboBox display=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};private CheckBox auto=new CheckBox(),dev=new CheckBox(),launcherAuto=new CheckBox();
/// <summary>
/// Value is built from a serialize and deserialize round trip, so Cancel leaves the passed settings
/// untouched. Loading a key re-exports it with ToXmlString(false), which keeps only the public
/// parameters, and PersistKeyInCsp=false keeps it out of the key store. On save, ports must be 1 to
/// 65535. Hosts must start with a letter or digit and be at most 253 characters. Locale must be two
/// lower then two upper letters, such as "enUS". Any exception, including one from building the
/// Network, is shown in a message box and the dialog stays open.
/// </summary>
public SettingsWindow(Settings value){Text="Sappers WoW settings";ClientSize=new Size(730,670);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;StartPosition=FormStartPosition.CenterParent;Font=new Font("Segoe UI",10);Value=Disk.Json.Deserialize<Settings>(Disk.Json.Serialize(value));Field("Client folder",client,value.ClientPath,25);Field("Patch base URL",url,value.BaseUrl,80);Field("Authentication host",realm,value.RealmHost,135);Field("Authentication port",port,value.RealmPort.ToString(),190);Field("World host",world,value.WorldHost,245);Field("World port",worldPort,value.WorldPort.ToString(),300);Field("Locale",locale,value.Locale,355);var browse=new Button{Text="Browse",Location=new Point(623,25),Size=new Size(87,30)};client.Width=421;browse.Click+=delegate{using(var d=new FolderBrowserDialog()) if(d.ShowDialog(this)==DialogResult.OK)client.Text=d.SelectedPath;};Controls.Add(browse);Field("Publisher RSA key",key,value.PublicKeyXml,410);key.ReadOnly=true;key.Width=421;var loadKey=new Button{Text="Load key",Location=new Point(623,410),Size=new Size(87,30)};loadKey.Click+=delegate{using(var d=new OpenFileDialog{Filter="RSA public key (*.xml)|*.xml"})if(d.ShowDialog(this)==DialogResult.OK)try{var xml=File.ReadAllText(d.FileName);using(var p=new RSACryptoServiceProvider()){p.PersistKeyInCsp=false;p.FromXmlString(xml);key.Text=p.ToXmlString(false);}}catch(Exception ex){MessageBox.Show(ex.Message);}};Controls.Add(loadKey);display.Items.AddRange(new object[]{"Safe windowed","Windowed fullscreen","Keep current"});display.SetBounds(195,460,350,28);display.SelectedItem=value.DisplayMode??"Safe windowed";Controls.Add(new Label{Text="Display at launch",Location=new Point(20,464),AutoSize=true});Controls.Add(display);auto.Text="Automatically update on startup";auto.Checked=value.AutoUpdate;auto.SetBounds(20,505,360,28);dev.Text="Allow unsigned localhost development feed";dev.Checked=value.AllowLocalDevelopment;dev.SetBounds(20,535,500,28);launcherAuto.Text="Automatically update and restart the launcher";launcherAuto.Checked=value.AutoUpdateLauncher;launcherAuto.SetBounds(20,565,540,28);var save=new Button{Text="Save",Location=new Point(596,620),Size=new Size(114,32)};save.Click+=delegate{try{int p=int.Parse(port.Text),w=int.Parse(worldPort.Text);if(p<1||p>65535||w<1||w>65535||string.IsNullOrWhiteSpace(client.Text))throw new InvalidDataException("Choose a client folder and valid ports.");if(!System.Text.RegularExpressions.Regex.IsMatch(realm.Text.Trim(),"^[a-zA-Z0-9][a-zA-Z0-9.-]{0,252}$")||!System.Text.RegularExpressions.Regex.IsMatch(world.Text.Trim(),"^[a-zA-Z0-9][a-zA-Z0-9.-]{0,252}$")||!System.Text.RegularExpressions.Regex.IsMatch(locale.Text.Trim(),"^[a-z]{2}[A-Z]{2}$"))throw new InvalidDataException("Check the realm/world hostnames and locale.");Value.ClientPath=Path.GetFullPath(client.Text.Trim());Paths.NoLinks(Value.ClientPath);Value.BaseUrl=url.Text.Trim();Value.RealmHost=realm.Text.Trim();Value.RealmPort=p;Value.WorldHost=world.Text.Trim();Value.WorldPort=w;Value.Locale=locale.Text.Trim();Value.PublicKeyXml=key.Text;Value.AllowLocalDevelopment=dev.Checked;Value.AutoUpdate=auto.Checked;Value.DisplayMode=(string)display.SelectedItem;if(!string.IsNullOrWhiteSpace(Value.BaseUrl))new Network(Value);Value.AutoUpdateLauncher=launcherAuto.Checked;Value=ClientProfiles.Switch(Value,Value.ClientProfile);DialogResult=DialogResult.OK;Close();}catch(Exception ex){MessageBox.Show(this,ex.Message,"Check settings");}};Controls.AddRange(new Control[]{auto,dev,launcherAuto,save});MainWindow.Theme(this);Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}
/// <summary>
/// Places a label and a text box at row y; the label sits 4 pixels lower so the two line up
/// visually.
/// </summary>
void Field(string label,TextBox box,string text,int y){Controls.Add(new Label{Text=label,Location=new Point(20,y+4),Size=new Size(180,24)});box.SetBounds(195,y,515,28);box.Text=text;Controls.Add(box);}}
/// <summary>
/// ToString is the display text, for example "[Installed] Foo — Bar"; LocalOnly marks folders found
/// on disk but missing from the catalogue.
/// </summary>
public class AddonEntry{public bool Installed,LocalOnly;public string Name,Title,Interface;public string[] Required;public override string ToString(){return (Installed?"[Installed] ":"")+Name+" — "+Title;}}
public static class AddonSelection{
/// <summary>
/// Breadth-first closure over Required, starting from the selected names. A name already in result
/// is not queued again, so cycles end: A needs B and B needs A gives {A,B}. Lookups ignore case,
/// and ToDictionary throws if the catalogue has a duplicate name.
/// </summary>
public static System.Collections.Generic.HashSet<string> Resolve(System.Collections.Generic.IEnumerable<AddonEntry> catalog,System.Collections.Generic.IEnumerable<string> selected){
var lookup=System.Linq.Enumerable.ToDictionary(catalog,a=>a.Name,System.StringComparer.OrdinalIgnoreCase);
var result=new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
var pending=new System.Collections.Generic.Queue<string>(selected);
while(pending.Count>0){
var name=pending.Dequeue();AddonEntry entry;
// Every selected name and every dependency must exist in the catalogue, otherwise the whole
// resolve fails.
if(!lookup.TryGetValue(name,out entry))throw new InvalidDataException("Missing add-on dependency: "+name);
// Rejects names with a slash or a leading dot, so a name stays a single visible folder under
// AddOns.
Paths.Validate(name,false);if(name.Contains("/")||name.StartsWith("."))throw new InvalidDataException("Invalid add-on folder");
if(result.Add(name))foreach(var dependency in entry.Required??new string[0])pending.Enqueue(dependency);
}
return result;
}
}
public static class SquadAutoUpdate{
/// <summary>
/// Does nothing when the client folder has no Wow.exe; a missing add-on URL is an error.
/// </summary>
public static void Apply(Settings settings,System.Threading.CancellationToken token){
if(!File.Exists(Path.Combine(settings.ClientPath,"Wow.exe")))return;
if(string.IsNullOrWhiteSpace(settings.AddonsBaseUrl))throw new IOException("Managed add-on update URL is missing.");
Engine.EnsureStopped();
// The copy gets AddonsBaseUrl as its BaseUrl, so the manifest and objects come from the add-on
// feed while the caller's settings keep the client feed.
var managed=Disk.Json.Deserialize<Settings>(Disk.Json.Serialize(settings));managed.BaseUrl=settings.AddonsBaseUrl;var network=new Network(managed);string manifestHash;var manifest=network.Manifest(out manifestHash);
// Single throws unless exactly one catalog.json entry exists; the object is fetched by its SHA-256
// name with 2097152 (2 MiB) as the second argument.
var catalogFile=System.Linq.Enumerable.Single(manifest.Files,f=>f.Path=="catalog.json");var data=network.Get("objects/"+catalogFile.Sha256,2097152);
// Both the byte length and the hash must match the manifest before the catalogue is parsed.
if(data.LongLength!=catalogFile.Size||Disk.Hash(data)!=catalogFile.Sha256)throw new InvalidDataException("Catalog hash mismatch");
var catalog=Disk.Json.Deserialize<AddonEntry[]>(System.Text.Encoding.UTF8.GetString(data));
// SappersSquad is always updated. The matching managed add-ons join it only when their folder
// already exists, so this never installs new ones.
var selected=new System.Collections.Generic.List<string>{"SappersSquad"};
foreach(var entry in catalog)if(entry.Name.StartsWith("Sappers",StringComparison.OrdinalIgnoreCase)||entry.Name.Equals("Carbonite",StringComparison.OrdinalIgnoreCase)){Paths.Validate(entry.Name,false);if(entry.Name.Contains("/")||entry.Name.StartsWith("."))throw new InvalidDataException("Invalid managed addon folder");if(Directory.Exists(Paths.Under(settings.ClientPath,"Interface/AddOns/"+entry.Name,false)))selected.Add(entry.Name);}
var names=AddonSelection.Resolve(catalog,selected);
// Keeps files whose first path segment is a resolved name; for example "SappersSquad/x.lua" stays
// when SappersSquad is in names. The version and sequence are copied unchanged.
var subset=new PatchManifest{Version=manifest.Version,Sequence=manifest.Sequence,Files=System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(manifest.Files,f=>names.Contains(f.Path.Split('/')[0])))};
// Each resolved add-on must ship its own Name/Name.toc, compared without regard to case.
foreach(var name in names)if(!System.Linq.Enumerable.Any(subset.Files,f=>f.Path.Equals(name+"/"+name+".toc",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Missing managed add-on dependency TOC");
if(System.Linq.Enumerable.Any(subset.Files,f=>f.Personal))throw new InvalidDataException("Automatic add-on update cannot replace personal files");
// The update targets the AddOns folder only, so subset paths are relative to it.
using(var outer=new Engine(settings.ClientPath))using(var addons=new Engine(Paths.Under(settings.ClientPath,"Interface/AddOns",false)))addons.Update(subset,manifestHash,network,false,token,true);
}}
public static class AddonRemoval{
static void ValidateName(string name){Paths.Validate(name,false);if(name.Contains("/")||name.StartsWith("."))throw new InvalidDataException("Invalid addon name");}
/// <summary>
/// Changes the passed entries in place, setting Installed and widening Required. It also adds
/// LocalOnly entries for folders not in the catalogue that have a TOC.
/// </summary>
public static AddonEntry[] InstalledCatalog(string client,System.Collections.Generic.IEnumerable<AddonEntry> catalog){
var result=System.Linq.Enumerable.ToDictionary(catalog,x=>x.Name,System.StringComparer.OrdinalIgnoreCase);
var addons=Paths.Under(client,"Interface/AddOns",false);
foreach(var entry in result.Values){ValidateName(entry.Name);entry.Installed=Directory.Exists(Paths.Under(addons,entry.Name,false));}
if(Directory.Exists(addons))foreach(var folder in Directory.GetDirectories(addons)){
// Folders starting with a dot are skipped, and any other invalid folder name throws for the whole
// listing.
var name=Path.GetFileName(folder);if(name.StartsWith("."))continue;ValidateName(name);Paths.NoLinks(folder);
var toc=Paths.Under(addons,name+"/"+name+".toc",false);AddonEntry entry;
// A folder that is neither in the catalogue nor has a TOC is not counted as an add-on.
if(!result.TryGetValue(name,out entry)){if(!File.Exists(toc))continue;entry=new AddonEntry{Name=name,Title="Locally installed",Required=new string[0],LocalOnly=true,Installed=true};result.Add(name,entry);}
// A TOC line such as "## Dependencies: LibA, LibB" adds LibA and LibB to the catalogue's own list.
// Commas and whitespace both separate names, and each name is validated.
if(File.Exists(toc)){var found=new System.Collections.Generic.HashSet<string>(entry.Required??new string[0],System.StringComparer.OrdinalIgnoreCase);foreach(var line in File.ReadLines(toc)){var match=System.Text.RegularExpressions.Regex.Match(line,"^##\\s*(?:Dependencies|RequiredDeps|Deps)\\s*:\\s*(.*)$",System.Text.RegularExpressions.RegexOptions.IgnoreCase);if(match.Success)foreach(var dependency in System.Text.RegularExpressions.Regex.Split(match.Groups[1].Value.Trim(),"[,\\s]+"))if(dependency.Length>0){ValidateName(dependency);found.Add(dependency);}}entry.Required=found.ToArray();}
}
// Sorted case-insensitively for display.
return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(result.Values,x=>x.Name,System.StringComparer.OrdinalIgnoreCase));
}
/// <summary>
/// Only selected add-ons that are installed enter the plan; an unknown name throws.
/// </summary>
public static System.Collections.Generic.HashSet<string> Plan(System.Collections.Generic.IEnumerable<AddonEntry> catalog,System.Collections.Generic.IEnumerable<string> selected){
var entries=System.Linq.Enumerable.ToArray(catalog);
var lookup=System.Linq.Enumerable.ToDictionary(entries,x=>x.Name,System.StringComparer.OrdinalIgnoreCase);
var result=new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
foreach(var name in selected){ValidateName(name);if(!lookup.ContainsKey(name))throw new InvalidDataException("Unknown addon");if(lookup[name].Installed)result.Add(name);}
// Repeats until nothing changes, adding every installed add-on that requires one already planned.
// Removing A pulls in B if B needs A, and then C if C needs B on a later pass.
bool change;do{change=false;foreach(var entry in entries)if(entry.Installed&&(entry.Required??new string[0]).Any(result.Contains))change|=result.Add(entry.Name);}while(change);
return result;
}
public static string Remove(string client,System.Collections.Generic.IEnumerable<string> names){
Engine.EnsureStopped();
System.Collections.Generic.Dictionary<string,string> planned;
// Both engines recover before any folder is touched.
using(var outerEngine=new Engine(client))using(var addonEngine=new Engine(Paths.Under(client,"Interface/AddOns",false))){outerEngine.Recover();addonEngine.Recover();
planned=new System.Collections.Generic.Dictionary<string,string>(System.StringComparer.OrdinalIgnoreCase);
// Every name is validated and every tree is checked before anything moves. A name repeated in
// names throws at Add, so nothing is moved.
foreach(var name in names){ValidateName(name);var source=Paths.Under(client,"Interface/AddOns/"+name,false);if(Directory.Exists(source)){CheckTree(source);planned.Add(name,source);}}
// An empty string means nothing was installed to remove.
if(planned.Count==0)return "";
// A UTC timestamp plus a GUID keeps each recovery folder unique. removal.json records the planned
// names before any move.
var recovery=Paths.Under(client,".sappers/removed-addons/"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"),true);Directory.CreateDirectory(recovery);Disk.Write(Path.Combine(recovery,"removal.json"),System.Linq.Enumerable.ToArray(planned.Keys));
var moved=new System.Collections.Generic.List<string>();
// Each success is recorded, and on failure the moves are undone newest first back to their sources
// before the exception is rethrown. The recovery folder path is returned.
try{foreach(var item in planned){Engine.EnsureStopped();Directory.Move(item.Value,Path.Combine(recovery,item.Key));moved.Add(item.Key);}}
catch{foreach(var name in moved.AsEnumerable().Reverse())Directory.Move(Path.Combine(recovery,name),planned[name]);throw;}
return recovery;
}
}
/// <summary>
/// Calls NoLinks on the folder, its files and then each subfolder, recursing depth first through
/// the whole tree.
/// </summary>
static void CheckTree(string path){Paths.NoLinks(path);foreach(var file in Directory.GetFiles(path))Paths.NoLinks(file);foreach(var directory in Directory.GetDirectories(path))CheckTree(directory);}
}
}
