using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Holds the approval for one base order and one normalized e-mail. Outside customer builds every
/// check passes, and customer-test builds pass once a local send password has been verified.
/// </summary>
internal sealed class CustomerOrderAccess{
 private static readonly Uri Endpoint=new("https://portal.example/api/customer-access/validate.php");
 private Credential? _credential;
 private string _approvedEmail="";
 private bool _testApproved;
 private static string NormalizeEmail(string email)=>(email??"").Trim().ToLowerInvariant();
 /// <summary>
 /// The file name is the hex SHA-256 of the normalized e-mail, so each address gets its own
 /// encrypted file and the address never appears in the path.
 /// </summary>
 private static string CredentialPath(string email)=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),AppDistribution.ProfileDirectoryName,"Freischaltung",Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(email)))+".dpapi");
 internal async Task<bool> TryRevalidate(string order,string email,CancellationToken cancellationToken=default){
  if(!AppDistribution.IsCustomer)return true;
  if(AppDistribution.IsCustomerTest&&_testApproved)return true;
  string normalized=NormalizeEmail(email);
  // The in-memory credential is reused only when it belongs to the same normalized e-mail;
  // otherwise the per-user file is read.
  Credential? credential=_credential?.Email==normalized?_credential:null;
  if(credential is null&&File.Exists(CredentialPath(normalized))){
    byte[]cipher=await File.ReadAllBytesAsync(CredentialPath(normalized),cancellationToken);
    var clear=await Task.Run(()=>ManufacturingIdentity.UnprotectForUser(cipher),cancellationToken);
    // The decrypted JSON is wiped even when deserialization throws, so the plain code does not
    // stay in the buffer.
    try{credential=JsonSerializer.Deserialize<Credential>(clear);}finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(clear);}
  }
  // The stored e-mail must match again, which rejects a file that was copied under another hash
  // name.
  if(credential is null||credential.Email!=normalized)return false;
  // Revalidation always sends the base order, so "2026-2089.3" is checked as "2026-2089". A
  // rejection from Verify is thrown and never turned into false.
  await Verify(BaseOrder(order)??"",credential.Code,normalized,cancellationToken);
  return true;
 }
 private static async Task SaveCredential(Credential credential,CancellationToken cancellationToken){
  byte[]clear=JsonSerializer.SerializeToUtf8Bytes(credential);
  try{
    byte[]cipher=await Task.Run(()=>ManufacturingIdentity.ProtectForUser(clear),cancellationToken);
    string path=CredentialPath(credential.Email);
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    // Writing to a unique temp file and then moving it over the target means readers see either
    // the old file or the complete new one. The finally only cleans up the temp file when the move
    // did not happen.
    string tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
    try{await File.WriteAllBytesAsync(tmp,cipher,cancellationToken);File.Move(tmp,path,true);}
    finally{File.Delete(tmp);}
  }finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(clear);}
 }
 internal string? ApprovedOrder{get;private set;}
 /// <summary>
 /// In a customer build the order is allowed only when its base number equals the approved one and
 /// the normalized e-mail matches exactly.
 /// </summary>
 internal bool Allows(string order,string email)=>!AppDistribution.IsCustomer||AppDistribution.IsCustomerTest&&_testApproved||ApprovedOrder is not null&&BaseOrder(order)==ApprovedOrder&&string.Equals(_approvedEmail,NormalizeEmail(email),StringComparison.Ordinal);
 internal void RequireOrder(string order,string email){if(!Allows(order,email))throw new InvalidOperationException("Dieses Projekt gehört nicht zum freigeschalteten Auftrag. Bitte die zugehörige Auftragsnummer und den Freischaltcode zum Senden verwenden.");}
 internal static string? BaseOrder(string order)
 {
  // Accepts "YYYY-N" with 1 to 10 digits and an optional board suffix ".1" to ".999999999". The
  // suffix has no leading zero. Group 1 is the base, so "2026-2089.2" gives "2026-2089". Anything
  // else gives null.
  var match=Regex.Match(order?.Trim()??"",@"\A([0-9]{4}-[0-9]{1,10})(?:\.[1-9][0-9]{0,8})?\z",RegexOptions.CultureInvariant);
  return match.Success?match.Groups[1].Value:null;
 }
 internal async Task Verify(string order,string code,string email,CancellationToken cancellationToken){
  // Any earlier approval is cleared first, so a failed or cancelled check leaves nothing approved.
  ApprovedOrder=null;_testApproved=false;
  // In a customer-test build, codes without the "BI-" or "ST-" prefix are checked locally as a
  // test password and never reach the service.
  if(AppDistribution.IsCustomerTest&&!code.StartsWith("BI-",StringComparison.OrdinalIgnoreCase)&&!code.StartsWith("ST-",StringComparison.OrdinalIgnoreCase)){
    cancellationToken.ThrowIfCancellationRequested();
    if(code.Length is<12 or>128||!await Task.Run(()=>CustomerTestPassword.Verify(code),cancellationToken)){throw new InvalidOperationException("Das Sendepasswort für diesen Kundentest ist nicht gültig.");}
    cancellationToken.ThrowIfCancellationRequested();
    ApprovedOrder=BaseOrder(order);_testApproved=true;return;
  }
  if(!EmailAddressValidation.IsPlausible(email))throw new ArgumentException("Bitte zuerst eine gültige Kunden-E-Mail in den Projektdaten hinterlegen.");email=NormalizeEmail(email);
  order=order.Trim();
  // Only the base number is accepted here; a board suffix or unparsable input fails because
  // BaseOrder would differ.
  if(BaseOrder(order)!=order)throw new ArgumentException("Bitte die Hauptauftragsnummer eingeben, zum Beispiel 2026-2089, ohne Board-Erweiterung.");
  if(code.Length<12||code.Length>128||string.IsNullOrWhiteSpace(code))throw new ArgumentException("Bitte das vollständige Sendepasswort eingeben (12 bis 128 Zeichen).");
  // Redirects are not followed, so the code and e-mail are posted only to the fixed endpoint.
  using var handler=new HttpClientHandler{AllowAutoRedirect=false};
  using var client=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(15)};
  using var request=new HttpRequestMessage(HttpMethod.Post,Endpoint){Content=JsonContent.Create(new{order,code,email})};
  using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellationToken);
  if(response.StatusCode==System.Net.HttpStatusCode.TooManyRequests)throw new InvalidOperationException("Zu viele Freischaltversuche. Bitte in 15 Minuten erneut versuchen.");
  if(response.StatusCode==System.Net.HttpStatusCode.Forbidden)throw new InvalidOperationException("Auftragsnummer oder Freischaltcode ist ungültig, gesperrt oder abgelaufen. Bitte TorsaLor kontaktieren.");
  response.EnsureSuccessStatusCode();
  using var stream=await response.Content.ReadAsStreamAsync(cancellationToken);
  // The buffer is one byte larger than the 4096-byte limit. If it fills completely, the reply was
  // too long and is rejected without being read to the end.
  byte[]buffer=new byte[4097];int length=0;
  while(length<buffer.Length){int n=await stream.ReadAsync(buffer.AsMemory(length),cancellationToken);if(n==0)break;length+=n;}
  if(length==buffer.Length)throw new InvalidDataException("Unerwartete Antwort der Freischaltstelle.");
  var reply=JsonSerializer.Deserialize<Reply>(buffer.AsSpan(0,length),new JsonSerializerOptions{PropertyNameCaseInsensitive=true});
  // The reply must echo the exact trimmed order that was sent, not just report approval.
  if(reply is null||!reply.Approved||reply.OrderNumber!=order)throw new InvalidDataException("Die Freischaltstelle hat den Auftrag nicht bestätigt.");
  ApprovedOrder=order;_approvedEmail=email;_credential=new Credential(email,code,reply.Permanent);await SaveCredential(_credential,cancellationToken);
 }
 internal static async Task RequestPersonalCode(string order,string email,CancellationToken cancellation){
  if(BaseOrder(order)!=order.Trim()||!EmailAddressValidation.IsPlausible(email))throw new ArgumentException("Bitte eine Hauptauftragsnummer und eine gültige Kunden-E-Mail in den Projektdaten angeben.");
  using var handler=new HttpClientHandler{AllowAutoRedirect=false};
  using var client=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(15)};
  using var request=new HttpRequestMessage(HttpMethod.Post,"https://portal.example/api/customer-access/request.php")
  {Content=JsonContent.Create(new{order=order.Trim(),email=email.Trim()})};
  using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellation);
  response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength>4096)throw new InvalidOperationException("Unerwartete Antwort der Freischaltstelle.");
  using var stream=await response.Content.ReadAsStreamAsync(cancellation);
  byte[]bytes=new byte[4097];int length=0;
  while(length<bytes.Length){int read=await stream.ReadAsync(bytes.AsMemory(length),cancellation);if(read==0)break;length+=read;}
  // A full buffer means the reply was over 4096 bytes and falls through to the throw.
  // Content-Length alone is not relied on because it may be absent.
  if(length!=bytes.Length)
   if(JsonSerializer.Deserialize<CodeRequestReply>(bytes.AsSpan(0,length),new JsonSerializerOptions{PropertyNameCaseInsensitive=true})is{Accepted:true})return;
  throw new InvalidOperationException("Die Freischaltstelle hat die Anforderung nicht bestätigt.");
 }
 internal HttpRequestMessage? UploadRequest(Guid submissionId)
 {
  // No upload request exists in test builds or before a successful service verification.
  if(AppDistribution.IsCustomerTest||ApprovedOrder is null||_credential is null)return null;
  RequireOrder(ApprovedOrder,_credential.Email);
  return new HttpRequestMessage(HttpMethod.Post,"https://portal.example/api/customer-access/receive.php"){Headers={{"X-TorsaLor-Order",ApprovedOrder},{"X-TorsaLor-Email",_credential.Email},{"X-TorsaLor-Code",_credential.Code}}};
 }
 private sealed record Credential(string Email,string Code,bool Permanent);
 private sealed record Reply(bool Approved,string OrderNumber,bool Permanent=false);
 private sealed record CodeRequestReply(bool Accepted);
}
