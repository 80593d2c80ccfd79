using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ShadowBoardDesigner.Services;

internal static class CustomerOrderBackup
{
 /// <summary>
 /// Verifies a received order file against its receipt entry, then builds the archive folder under
 /// root/order/id. The folder is only created after every step has succeeded.
 /// </summary>
 internal static string Save(string source,string root,CustomerOrderInbox.Entry entry,CancellationToken cancellation)
 {
  AppDistribution.RequireManufacturing();
  string absoluteRoot=Path.GetFullPath(root);
  string orderDir=Path.Combine(absoluteRoot,entry.OrderNumber);
  string target=Path.Combine(orderDir,entry.Id);
  Directory.CreateDirectory(orderDir);
  if(Directory.Exists(target))throw new IOException("Dieser Eingang wurde bereits lokal abgelegt. Für eine weitere Kopie bitte einen anderen Zielordner wählen.");
  // Everything is assembled in a hidden work folder that is deleted in the finally. The target
  // therefore never holds a partial archive.
  string work=Path.Combine(orderDir,".sicherung-"+Guid.NewGuid().ToString("N"));
  Directory.CreateDirectory(work);
  try
  {
   using(var sourceFile=File.OpenRead(source))
   {
    byte[]signature=new byte[9];
    // The 9-byte header is "BITSEC01" plus format byte 2. It is checked before hashing so
    // unrelated files are rejected cheaply.
    if(sourceFile.Read(signature)!=signature.Length||Encoding.ASCII.GetString(signature,0,8)!="BITSEC01"||signature[8]!=2)
     throw new InvalidDataException("Der Eingang ist kein für TorsaLor verschlüsselter Fertigungsauftrag.");
    sourceFile.Position=0;
    // The size and SHA-256 must equal the receipt, which ties the file to what the inbox
    // confirmed.
    if(sourceFile.Length!=entry.Size||!Convert.ToHexString(SHA256.HashData(sourceFile)).Equals(entry.Sha256,StringComparison.OrdinalIgnoreCase))
     throw new InvalidDataException("Die lokale Auftragsdatei stimmt nicht mit der Eingangsbestätigung überein.");
   }
   cancellation.ThrowIfCancellationRequested();
   using(var archive=ProtectedBoardPackage.OpenArchive(source))
   {
    if(archive.Entries.Count>4096)throw new InvalidDataException("Zu viele Dateien im Auftrag.");
    var projectEntry=archive.GetEntry("project.json")??throw new InvalidDataException("Boarddaten fehlen im Auftrag.");
    if(projectEntry.Length>64*1024*1024)throw new InvalidDataException("Boarddaten sind zu groß.");
    using(var stream=projectEntry.Open())using(var document=System.Text.Json.JsonDocument.Parse(stream,new JsonDocumentOptions{MaxDepth=128}))
    {
     if(!document.RootElement.TryGetProperty("CustomerDetails",out var details)||
        details.ValueKind!=JsonValueKind.Object||
        !details.TryGetProperty("OrderNumber",out var order)||
        order.ValueKind!=JsonValueKind.String||
        !details.TryGetProperty("Email",out var mail)||
        mail.ValueKind!=JsonValueKind.String||
        CustomerOrderAccess.BaseOrder(order.GetString()!)!=entry.OrderNumber||
        !string.Equals(mail.GetString()?.Trim(),entry.Email.Trim(),StringComparison.OrdinalIgnoreCase))
      throw new InvalidDataException("Kundendaten passen nicht zum bestätigten Eingang.");
     File.WriteAllText(Path.Combine(work,"Kundendaten.json"),details.GetRawText());
    }
    string verifiedPackage=Path.Combine(work,"Projekt.torsalor");
    long uncompressed=0;var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    using(var output=ZipFile.Open(verifiedPackage,ZipArchiveMode.Create))
    {
     foreach(var item in archive.Entries)
     {
      // The running total is checked for overflow and capped at 4 GiB (4294967296 bytes), which
      // limits how much extraction can write.
      cancellation.ThrowIfCancellationRequested();uncompressed=checked(uncompressed+item.Length);if(uncompressed>4294967296)throw new InvalidDataException("Entpackter Auftrag ist zu groß.");
      string name=item.FullName;
      // Backslashes and empty, "." or ".." segments are rejected so that no entry can leave the
      // work folder.
      bool unsafePath=name.Contains('\\')||name.Split('/').Any(segment=>segment is ""or"."or".."||segment.IndexOfAny(Path.GetInvalidFileNameChars())>=0);
      bool knownRootFile=name=="project.json";
      bool knownFolder=name.StartsWith("images/",StringComparison.Ordinal)||name.StartsWith("receipts/",StringComparison.Ordinal);
      // Names are compared case-insensitively for duplicates, so "images/A.png" and "images/a.png"
      // cannot both be stored.
      if(unsafePath||!paths.Add(name)||!(knownRootFile||knownFolder))throw new InvalidDataException("Unzulässiger Dateipfad im Boardpaket.");
      if(name.StartsWith("receipts/",StringComparison.Ordinal))
      {
       // Receipts must be PDFs sitting directly in "receipts/", so GetFileName cannot merge files
       // from different subfolders.
       if(!name.EndsWith(".pdf",StringComparison.OrdinalIgnoreCase)||name.Count(c=>c=='/')!=1)throw new InvalidDataException("Unzulässiger Beleg im Boardpaket.");
       string destination=Path.Combine(work,"PDFs",Path.GetFileName(name));
       Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
       item.ExtractToFile(destination);
      }
      else using(var input=item.Open())using(var entryStream=output.CreateEntry(name,CompressionLevel.Fastest).Open())input.CopyTo(entryStream);
     }
    }
    File.Copy(source,Path.Combine(work,entry.Id+".torsalorauftrag"));
    File.WriteAllText(Path.Combine(work,"Sicherungsbeleg.json"),JsonSerializer.Serialize(new{entry,SavedUtc=DateTimeOffset.UtcNow,Integrity=true},new JsonSerializerOptions{WriteIndented=true}));
    cancellation.ThrowIfCancellationRequested();
    // The move is the single publishing step. The existence check above does not stop a concurrent
    // save; in that case the move fails and the work folder is removed.
    Directory.Move(work,target);
    return target;
   }
  }
  finally{if(Directory.Exists(work))Directory.Delete(work,true);}
 }
}
