/*
 * Checks and stages signed update packages. A package ZIP is unpacked into a fresh staging folder,
 * with every entry path limited to a fixed allow-list. VerifyDirectory then checks release.json's
 * RSA signature against a public key given as XML and confirms the product identity. It also
 * matches each listed file's size and SHA-256 hash, and rejects link folders and unlisted
 * programs. Atomic file writes and a per-install JSON-lines history, kept in a hashed sibling
 * folder, support the steps around this.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace HouseholdLedger {
  public static class UpdateJson {
    /// <summary>
    /// Both directions raise the serializer's length cap to 8 MiB so larger manifests aren't
    /// rejected by the default limit.
    /// </summary>
    public static string Write(object value){return new JavaScriptSerializer{MaxJsonLength=8*1024*1024}.Serialize(value);}
    public static T Read<T>(string raw){return new JavaScriptSerializer{MaxJsonLength=8*1024*1024}.Deserialize<T>(raw);}
  }

  public sealed class ReleaseFile { public string Path{get;set;} public long Bytes{get;set;} public string Sha256{get;set;} }
  public sealed class SignedDocument { public string Payload{get;set;} public string Signature{get;set;} }
  public sealed class ProductRelease {
    public string ProductId{get;set;} public string Edition{get;set;} public string Version{get;set;} public string Changes{get;set;} public string PublishedAt{get;set;}
    public List<ReleaseFile> Files{get;set;}
  }
  public sealed class ProductOffer {
    public string ProductId{get;set;} public string Edition{get;set;} public string Version{get;set;} public string Changes{get;set;} public string Url{get;set;} public string Sha256{get;set;} public long Bytes{get;set;}
  }

  public static class ReleaseProtocol {
    /// <summary>
    /// Defines the exact set of files a release must contain. release.json is allowed alongside
    /// these but is not listed here.
    /// </summary>
    public static readonly string[] Files={"家計簿.exe","program/家計簿本体.exe","program/家計簿アップデート.exe","はじめにお読みください.txt","build-info.json"};
    public static readonly string[] Metadata={"release.json","はじめにお読みください.txt","build-info.json"};
    /// <summary>
    /// Hashes are uppercase hex without dashes. The comparisons below ignore case.
    /// </summary>
    public static string Hash(byte[] bytes){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","");}
    public static string FileHash(string path){using(var fs=File.OpenRead(path))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-","");}
    /// <summary>
    /// Any double quote is rejected and trailing backslashes are stripped, so the quoted value
    /// cannot end in a backslash that escapes its closing quote.
    /// </summary>
    public static string Quote(string value){if(value.Contains('"'))throw new InvalidDataException("パスに使えない文字があります。");return "\""+value.TrimEnd('\\')+"\"";}
    public static void Atomic(string path,string value){AtomicBytes(path,new UTF8Encoding(false).GetBytes(value));}
    public static void AtomicBytes(string path,byte[] raw){
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
      // The random suffix plus CreateNew make a leftover temp file with the same name fail the
      // write instead of being reused.
      string temp=path+".t"+Guid.NewGuid().ToString("N").Substring(0,8);
      try{
        using(var fs=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){fs.Write(raw,0,raw.Length);fs.Flush(true);}
        // File.Replace swaps an existing target in one step, and a new target is simply moved into
        // place. The finally removes the temp file if either step failed.
        if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);
      }finally{if(File.Exists(temp))File.Delete(temp);}
    }
    public static T Verify<T>(string text,string xml){
      if(string.IsNullOrWhiteSpace(xml))throw new InvalidOperationException("CalteVelの更新用公開情報が未登録です。");
      if(text==null||text.Length>1048576)throw new InvalidDataException("署名データの容量が不正です。");
      var doc=UpdateJson.Read<SignedDocument>(text);
      if(doc==null||doc.Payload==null||doc.Signature==null)throw new InvalidDataException("署名の形式を確認してください。");
      // The payload is base64 JSON, and the signature must verify over those exact bytes with a
      // SHA-256 digest before anything in them is parsed.
      byte[] payload=Convert.FromBase64String(doc.Payload);
      using(var rsa=new RSACryptoServiceProvider()){
        rsa.PersistKeyInCsp=false;rsa.FromXmlString(xml);
        if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(doc.Signature)))throw new InvalidDataException("発行元の署名が一致しません。");
      }
      // Strict UTF-8 decoding throws on invalid bytes instead of silently substituting characters.
      return UpdateJson.Read<T>(new UTF8Encoding(false,true).GetString(payload));
    }
    /// <summary>
    /// Accepts only absolute https URLs on port 443 with no user info, query, fragment or loopback
    /// host.
    /// </summary>
    public static bool ValidHttps(string url){Uri uri;return Uri.TryCreate(url,UriKind.Absolute,out uri)&&uri.Scheme=="https"&&uri.Port==443&&uri.UserInfo.Length==0&&uri.Query.Length==0&&uri.Fragment.Length==0&&!uri.IsLoopback;}
    public static string SafePath(string root,string relative){
      // Only allow-listed names or release.json pass. The full-path prefix check then catches
      // anything that resolves outside root.
      if(!Files.Contains(relative,StringComparer.Ordinal)&&relative!="release.json")throw new InvalidDataException("配布物の一覧にないパスです。");
      string full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
      // The appended separator stops a sibling folder such as root2 from matching root as a
      // prefix.
      string prefix=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
      if(!full.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("配布先のパスを確認してください。");
      return full;
    }
    public static void Identity(string id,string edition,string version){
      Version parsed;if(id!="household-ledger"||edition!="serial-free"||!Version.TryParse(version,out parsed))throw new InvalidDataException("別の製品・認証区分、または不正な版です。");
    }
    public static ProductRelease VerifyDirectory(string root,string xml){
      // The root and program folders must not be reparse points, so their contents cannot be
      // redirected elsewhere.
      foreach(string dir in new[]{root,Path.Combine(root,"program")})if(Directory.Exists(dir)&&(File.GetAttributes(dir)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("リンク先フォルダーへの更新は行えません。");
      var raw=File.ReadAllText(Path.Combine(root,"release.json"),Encoding.UTF8);
      var release=Verify<ProductRelease>(raw,xml);
      if(release==null)throw new InvalidDataException("構成情報が空です。");
      Identity(release.ProductId,release.Edition,release.Version);
      // Requires exactly the allow-listed paths, each once: the same count, no case-insensitive
      // duplicates, and every expected path present.
      if(release.Files==null||release.Files.Count!=Files.Length||release.Files.Select(f=>f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=Files.Length||!Files.All(p=>release.Files.Any(f=>f.Path==p)))throw new InvalidDataException("プログラム一式の構成が一致しません。");
      foreach(var file in release.Files){
        string path=SafePath(root,file.Path);
        // Each size is capped and must equal the file's on-disk length before its hash is computed
        // and compared.
        if(file.Bytes<0||file.Bytes>31457280||!File.Exists(path)||new FileInfo(path).Length!=file.Bytes||!FileHash(path).Equals(file.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("プログラム一式の照合に失敗しました："+file.Path);
        if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("リンクファイルは更新できません。");
      }
      // Every file anywhere under program must be allow-listed, so any extra executable fails the
      // check.
      foreach(var actual in Directory.GetFiles(Path.Combine(root,"program"),"*",SearchOption.AllDirectories)){
        string rel="program/"+actual.Substring(Path.Combine(root,"program").Length+1).Replace('\\','/');
        if(!Files.Contains(rel))throw new InvalidDataException("一覧にないプログラムが含まれています。");
      }
      return release;
    }
    public static ProductRelease Extract(string zip,string stage,string xml){
      if(Directory.Exists(stage))throw new IOException("更新の準備先が使用中です。");
      Directory.CreateDirectory(stage);
      using(var archive=ZipFile.OpenRead(zip)){
        // Expects one entry per listed file plus release.json. The entries' uncompressed sizes are
        // summed against the same cap used per file.
        if(archive.Entries.Count!=Files.Length+1||archive.Entries.Sum(e=>e.Length)>31457280)throw new InvalidDataException("更新ZIPの構成・容量が不正です。");
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var entry in archive.Entries){
          // Duplicate names are refused, ignoring case, before anything is written. CreateNew also
          // refuses to overwrite an existing file.
          if(!seen.Add(entry.FullName))throw new InvalidDataException("更新ZIPに重複があります。");
          string dest=SafePath(stage,entry.FullName);
          Directory.CreateDirectory(Path.GetDirectoryName(dest));
          using(var input=entry.Open())using(var output=new FileStream(dest,FileMode.CreateNew,FileAccess.Write,FileShare.None)){input.CopyTo(output);output.Flush(true);}
        }
      }
      // Extraction itself writes the files unverified; the staged copy counts as good only once
      // VerifyDirectory returns.
      return VerifyDirectory(stage,xml);
    }
    public static string StateRoot(string root){
      // C:\Apps\Ledger\ and c:\apps\ledger both hash as C:\APPS\LEDGER, so they share one state
      // folder inside C:\Apps, named .ccl-u- followed by 12 hex digits.
      string key=Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant())).Substring(0,12);
      return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)),".ccl-u-"+key);
    }
    public static void Log(string root,string action,string from,string to,string result,string detail=""){
      string dir=StateRoot(root);Directory.CreateDirectory(dir);
      var row=UpdateJson.Write(new{At=DateTimeOffset.Now.ToString("o"),Product=ProductBuild.ProductId,Edition=ProductBuild.Edition,Action=action,From=from,To=to,Result=result,Detail=detail});
      // Each call appends one JSON object per line. FileShare.Read lets others read the history
      // while it is being written, and Flush(true) pushes each row to disk.
      using(var fs=new FileStream(Path.Combine(dir,"更新履歴.jsonl"),FileMode.Append,FileAccess.Write,FileShare.Read))using(var sw=new StreamWriter(fs,new UTF8Encoding(false))){sw.WriteLine(row);sw.Flush();fs.Flush(true);}
    }
  }
}
