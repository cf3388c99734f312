// Run: csharp -r:BCAXInterface/bin/Debug/net48/BCAXInterface.dll examples/sgxblob.csx
using BCAXInterface;

var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sgxblob.xml");
var blob = new SgxPersistentStateBlob { Url = "https://shop.example", TokenId = "provider-1", Token = new byte[] { 1, 2, 3, 4 } };
blob.ToFile(file);
print(System.IO.File.ReadAllText(file));
var loaded = SgxPersistentStateBlob.FromFile(file);
print("read back: " + loaded.Url + " " + loaded.TokenId + " token of " + loaded.Token.Length + " bytes");
