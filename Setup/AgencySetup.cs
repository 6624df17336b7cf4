/*
 * Provides the installer window. Run checks the chosen folder and blocks while listed client
 * processes are running. It then backs up the existing data with UpgradeSafety.Backup and runs
 * AgencyInstallEngine.Install on a worker thread, using the embedded payload.zip. After that it
 * writes marker files and creates a desktop shortcut. Main pre-fills the folder when launched with
 * --upgrade and a path.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Threading.Tasks;

internal class AgencySetup : Form {
  const string Name="老班长单机联网版";
  const string FileName="老班长单机联网版.exe";
  /// <summary>
  /// Written to agency-product.txt and compared on later runs, so that one folder holds only this
  /// product.
  /// </summary>
  const string Product="local";
  TextBox folder; Button install; Label status; ProgressBar progress;
  /// <summary>
  /// After a successful install, the button closes the window instead of installing again.
  /// </summary>
  bool finished;
  public AgencySetup(string target){
    Text="安装 老班长单机联网版 · 0.8.23"; Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    ClientSize=new Size(680,410); Font=new Font("Microsoft YaHei",10); StartPosition=FormStartPosition.CenterScreen;
    Controls.Add(new Label{Text=Name,Font=new Font("Microsoft YaHei",23,FontStyle.Bold),AutoSize=true,Location=new Point(30,24),ForeColor=Color.FromArgb(128,60,84)});
    Controls.Add(new Label{Text="会员资料保存在客户电脑，联网校验订阅授权。",Location=new Point(30,85),Size=new Size(620,35)});
    folder=new TextBox{Text=target??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Name),Location=new Point(30,135),Width=620};Controls.Add(folder);
    progress=new ProgressBar{Location=new Point(30,195),Size=new Size(620,14)};Controls.Add(progress);
    status=new Label{Text="请先保存并关闭所有老班长客户端及后台。\n升级前将在本机备份并核验已有资料及设置。备份失败则停止安装。",Location=new Point(30,228),Size=new Size(620,85)};Controls.Add(status);
    install=new Button{Text="安装 / 升级",Location=new Point(475,335),Size=new Size(175,42)};Controls.Add(install);
    install.Click+=async (s,e)=>{
      if(finished){Close();return;}
      await Run();
    };
  }
  async Task Run(){
    install.Enabled=false;folder.Enabled=false;
    try{string dest=Path.GetFullPath(folder.Text.Trim());string marker=Path.Combine(dest,"agency-product.txt");
      // Rejects network paths and drive roots such as D:\.
      if(dest.StartsWith("\\\\")||dest.TrimEnd('\\')==Path.GetPathRoot(dest).TrimEnd('\\'))throw new Exception("请选择本机专用文件夹");
      if(File.Exists(marker)&&File.ReadAllText(marker).Trim()!=Product)throw new Exception("此文件夹属于其他版本，请为三个版本选择各自目录");
      // A non-empty folder with no marker is refused, so an unrelated folder is never overwritten.
      if(Directory.Exists(dest)&&Directory.GetFileSystemEntries(dest).Length>0&&!File.Exists(marker))throw new Exception("三个版本已分开，请选择空文件夹或同版本原目录；旧资料会从原数据目录继续读取");
      string[] names={"老班长机构客户端","老班长机构版","AgencyClient","老班长服务商后台","老班长本地数据版","老班长云端客户端",Name,"老班长机构云端版"};
      foreach(string n in names)if(Process.GetProcessesByName(n).Length>0)throw new Exception("请先保存并关闭："+n);
      // Stops processes named runtime whose executable folder holds agency-package.txt, the file
      // written after install, and waits up to 10 seconds. Failure to read the module path becomes
      // an error.
      foreach(Process p in Process.GetProcessesByName("runtime"))try{string d=Path.GetDirectoryName(p.MainModule.FileName);if(File.Exists(Path.Combine(d,"agency-package.txt"))){p.Kill();p.WaitForExit(10000);if(!p.HasExited)throw new Exception("资料服务仍在运行，未开始安装");}}catch(System.ComponentModel.Win32Exception){throw new Exception("无法确认资料服务状态，请关闭旧版服务后重试");}
      status.Text="正在本机备份并核验资料，请勿关闭窗口…";
      // The backup finishes before any program file changes; its returned location is shown at the
      // end.
      string backup=await Task.Run(()=>UpgradeSafety.Backup(dest));
      status.Text="备份已完成，正在校验并安装程序文件…";
      // Created on the UI thread, so reports from the worker thread update the bar on the UI
      // thread.
      var report=new Progress<int>(v=>progress.Value=v);
      await Task.Run(()=>{using(Stream payload=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))AgencyInstallEngine.Install(payload,dest,n=>((IProgress<int>)report).Report(n));});
      // The markers are written only after Install returns without error.
      File.WriteAllText(marker,Product);File.WriteAllText(Path.Combine(dest,"agency-package.txt"),AppBuild.Version);
      // Builds the shortcut through the WScript.Shell COM object using late binding.
      Type t=Type.GetTypeFromProgID("WScript.Shell");object shell=Activator.CreateInstance(t);object link=t.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"老班长单机联网版.lnk")});
      Type lt=link.GetType();lt.InvokeMember("TargetPath",BindingFlags.SetProperty,null,link,new object[]{Path.Combine(dest,FileName)});lt.InvokeMember("IconLocation",BindingFlags.SetProperty,null,link,new object[]{Path.Combine(dest,"app.ico")});lt.InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,link,new object[]{dest});lt.InvokeMember("Save",BindingFlags.InvokeMethod,null,link,null);
      status.Text="安装完成。已有资料及设置保留。\n升级前备份："+backup;finished=true;install.Text="完成";install.Enabled=true;
    }catch(Exception ex){status.Text="安装未完成："+ex.Message;install.Enabled=true;folder.Enabled=true;}
  }
  [STAThread]static void Main(string[] args){Application.EnableVisualStyles();Application.Run(new AgencySetup(args.Length==2&&args[0]=="--upgrade"?args[1]:null));}
}
