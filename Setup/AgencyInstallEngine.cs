/*
 * Installs a zip payload into a destination folder by staging it first, so that the previous
 * program files can be put back if anything fails. Install reads the package manifest, which lists
 * a SHA-256 hash and a relative path for each file, and rejects any entry the manifest does not
 * declare. It extracts each file into stage/new and checks its hash, then copies every existing
 * live file into stage/rollback. After that it replaces the live files one at a time and checks
 * them again. If any step fails, it undoes the replacements in reverse order. Progress runs from 0
 * to 55 during extraction, from 55 to 90 during replacement, and ends at 100.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading;

public static class AgencyInstallEngine {
  /// <summary>
  /// Resolves name under root and throws if the result leaves root. For example, root C:\App with
  /// name ..\x resolves to C:\x, which lacks the prefix C:\App\. The trailing separator stops
  /// C:\App2 from passing as a child.
  /// </summary>
  static string Child(string root,string name){string full=Path.GetFullPath(Path.Combine(root,name));if(!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("安装文件路径无效："+name);return full;}
  static string Hash(string file){using(FileStream s=File.OpenRead(file))using(SHA256 h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// Makes six attempts in total, with five 100 ms pauses between them, and only for IOException.
  /// Any other exception propagates at once.
  /// </summary>
  static void ReplaceFile(string staged,string target){int attempt=0;while(true){try{if(File.Exists(target))File.Replace(staged,target,null);else File.Move(staged,target);break;}catch(IOException){if(attempt++>=5)throw;Thread.Sleep(100);}}}
  /// <summary>
  /// Rejects rooted or drive paths, empty, dot or dot-dot segments, and segments ending in a dot or
  /// space. It also rejects paths inside the listed data folders and database, key or licence file
  /// names.
  /// </summary>
  static void CheckName(string name){if(string.IsNullOrEmpty(name)||name.Contains(":")||name.StartsWith("/")||name.StartsWith("\\"))throw new Exception("安装清单路径无效");foreach(string part in name.Replace('\\','/').Split('/'))if(part=="."||part==".."||part==""||part.EndsWith(".")||part.EndsWith(" "))throw new Exception("安装清单路径无效");string n=name.Replace('\\','/').ToLowerInvariant();foreach(string p in new[]{"state/","data/","demo-state/","server-state/","backups/","tenants/","login-vault/"})if(n.StartsWith(p))throw new Exception("安装包禁止覆盖资料目录");if(n.Contains(".sqlite")||n.EndsWith(".key")||n.Contains("private.pem")||n=="license.json"||n=="installation.id"||n=="authorization-sync.json")throw new Exception("安装包包含不应分发的资料或密钥");}
  /// <summary>
  /// Walks from target up through its parents and rejects any existing element that is a reparse
  /// point. It stops after checking root, or when it reaches the top of the filesystem.
  /// </summary>
  static void NoLinks(string root,string target){for(string p=target;p.Length>=root.Length;p=Path.GetDirectoryName(p)){if((Directory.Exists(p)||File.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new Exception("安装路径包含链接，请选择普通文件夹");if(p.Equals(root,StringComparison.OrdinalIgnoreCase))break;if(Path.GetDirectoryName(p)==null)break;}}
  /// <summary>
  /// Each non-empty line must be a 64-character lowercase hex hash, a tab, and a path. Paths are
  /// keyed case-insensitively, so two lines that differ only in letter case count as a duplicate.
  /// </summary>
  static Dictionary<string,string> Manifest(ZipArchive zip){ZipArchiveEntry e=zip.GetEntry("package-manifest.sha256");if(e==null||e.Length>1000000)throw new Exception("安装包缺少完整性校验清单");Dictionary<string,string> result=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);using(StreamReader r=new StreamReader(e.Open())){string line;while((line=r.ReadLine())!=null){if(line.Length==0)continue;string[] parts=line.Split('\t');if(parts.Length!=2||!Regex.IsMatch(parts[0],"^[a-f0-9]{64}$")||result.ContainsKey(parts[1]))throw new Exception("安装清单无效");CheckName(parts[1]);result.Add(parts[1],parts[0]);}}if(result.Count==0)throw new Exception("安装包为空");return result;}
  /// <summary>
  /// done records the live files replaced so far, in order, and replaced holds those that already
  /// existed and so have a backup copy. preserveStage keeps the staging folder when a rollback
  /// cannot be completed.
  /// </summary>
  public static void Install(Stream payload,string destination,Action<int> report){destination=Path.GetFullPath(destination);NoLinks(Path.GetPathRoot(destination),destination);Directory.CreateDirectory(destination);string stage=Child(destination,".install-"+Guid.NewGuid().ToString("N"));string backup=Child(stage,"rollback");Directory.CreateDirectory(stage);List<string> done=new List<string>();HashSet<string> replaced=new HashSet<string>(StringComparer.OrdinalIgnoreCase);bool preserveStage=false;
    // Sums the declared uncompressed lengths and stops once the total passes 1,000,000,000 bytes.
    try{using(ZipArchive zip=new ZipArchive(payload,ZipArchiveMode.Read,true)){Dictionary<string,string> manifest=Manifest(zip);HashSet<string> actual=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long bytes=0;foreach(ZipArchiveEntry item in zip.Entries){string name=item.FullName.Replace('\\','/');if(!actual.Add(name))throw new Exception("安装包存在重复文件："+item.FullName);bytes+=item.Length;if(bytes>1000000000L)throw new Exception("安装包解压大小异常");
        // A directory entry must carry no content and must be a prefix of at least one manifest
        // path.
        if(name.EndsWith("/",StringComparison.Ordinal)){CheckName(name.Substring(0,name.Length-1));if(item.Length!=0)throw new Exception("安装包目录项包含文件内容："+item.FullName);bool declared=false;foreach(string file in manifest.Keys)if(file.Replace('\\','/').StartsWith(name,StringComparison.OrdinalIgnoreCase))declared=true;if(!declared)throw new Exception("安装包包含未声明目录："+item.FullName);continue;}
        if(item.FullName!="package-manifest.sha256"&&!manifest.ContainsKey(item.FullName))throw new Exception("安装包包含未校验文件："+item.FullName);
      }
      // CreateNew fails if the staged file already exists. Progress is count*55/total, so file 3
      // of 10 reports 16.
      int count=0;foreach(KeyValuePair<string,string> item in manifest){ZipArchiveEntry entry=zip.GetEntry(item.Key);if(entry==null)throw new Exception("缺少安装文件："+item.Key);string target=Child(Path.Combine(stage,"new"),item.Key);Directory.CreateDirectory(Path.GetDirectoryName(target));using(Stream input=entry.Open())using(FileStream output=new FileStream(target,FileMode.CreateNew,FileAccess.Write)){input.CopyTo(output);output.Flush(true);}if(Hash(target)!=item.Value)throw new Exception("文件解压校验失败："+item.Key);NoLinks(destination,Child(destination,item.Key));report.Invoke(++count*55/manifest.Count);}
      // GetAssemblyName throws if either WebView2 library is missing or is not a managed assembly,
      // which aborts the install before any live file is touched.
      foreach(string file in new[]{"Microsoft.Web.WebView2.Core.dll","Microsoft.Web.WebView2.WinForms.dll"})System.Reflection.AssemblyName.GetAssemblyName(Child(Path.Combine(stage,"new"),file));
      // The manifest itself is staged and installed alongside the listed files.
      List<string> all=new List<string>(manifest.Keys);all.Add("package-manifest.sha256");using(StreamReader r=new StreamReader(zip.GetEntry("package-manifest.sha256").Open()))File.WriteAllText(Child(Path.Combine(stage,"new"),"package-manifest.sha256"),r.ReadToEnd());
      // 覆盖前先备份当前版本的相关程序文件；只有全部复制成功才替换。
      foreach(string file in all){string live=Child(destination,file);NoLinks(destination,live);if(File.Exists(live)){string old=Child(backup,file);Directory.CreateDirectory(Path.GetDirectoryName(old));File.Copy(live,old);if(Hash(old)!=Hash(live))throw new Exception("程序回退备份校验失败");replaced.Add(file);}}
      // A file is added to done only after its replacement succeeds, so a rollback never touches a
      // file that was not replaced. Progress is 55+count*35/total.
      count=0;foreach(string file in all){string live=Child(destination,file);Directory.CreateDirectory(Path.GetDirectoryName(live));ReplaceFile(Child(Path.Combine(stage,"new"),file),live);done.Add(file);report.Invoke(55+ ++count*35/all.Count);}
      foreach(KeyValuePair<string,string> item in manifest)if(Hash(Child(destination,item.Key))!=item.Value)throw new Exception("安装后文件校验失败："+item.Key);}}
    catch(Exception e){
      // 只回退本次复制的文件；客户资料不在清单中，绝不删除。
      List<string> restoreFailures=new List<string>();
      // Runs newest first. Files that had a backup are restored from it, and files new to this
      // install are deleted.
      for(int i=done.Count-1;i>=0;i--){string f=done[i];string live=Child(destination,f);try{if(replaced.Contains(f))ReplaceFile(Child(backup,f),live);else File.Delete(live);}catch{restoreFailures.Add(f);}}
      if(restoreFailures.Count>0){preserveStage=true;throw new Exception("安装未完成，部分程序文件需从此目录恢复："+backup+"；"+String.Join("、",restoreFailures.ToArray()),e);}
      throw new Exception("安装未完成，已恢复原程序文件；客户资料未被覆盖。 "+e.Message,e);
    }
    finally{if(!preserveStage&&Directory.Exists(stage)&&Path.GetFullPath(stage).StartsWith(destination.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar+".install-",StringComparison.OrdinalIgnoreCase))Directory.Delete(stage,true);}
    // Reached only on success, because the catch always rethrows.
    report.Invoke(100);
  }
}
