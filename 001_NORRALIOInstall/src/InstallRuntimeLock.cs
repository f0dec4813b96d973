/*
 * Opens a per-user lock file that coordinates installs. A writer holds it exclusively, while
 * readers can share it but keep a writer out until they close it.
 */
using System;
using System.IO;
internal static class InstallRuntimeLock {
 internal static string DefaultPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Cyrenex","NORRALIOInstall","runtime.lock"); } }
 internal static FileStream Acquire(bool writer,string customPath=null) {
  // Creates the directory first, then refuses a lock file or ancestor directory that is a reparse
  // point.
  string path=Path.GetFullPath(customPath??DefaultPath);Directory.CreateDirectory(Path.GetDirectoryName(path));for(DirectoryInfo d=new DirectoryInfo(Path.GetDirectoryName(path));d!=null;d=d.Parent)if((d.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Neveljavna mapa zaklepa posodobitve.");if(File.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new IOException("Neveljaven zaklep posodobitve.");
  // The caller owns the stream, and disposing it releases the lock. A conflicting holder makes
  // this open throw an IOException.
  return new FileStream(path,FileMode.OpenOrCreate,writer?FileAccess.ReadWrite:FileAccess.Read,writer?FileShare.None:FileShare.Read);
 }
}
