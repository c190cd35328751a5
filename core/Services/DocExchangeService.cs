/*
 * Packs one item's documents, with each student's Sid, name, body and fields, into a
 * password-protected file, and reads such a file back into the vault. Export serialises the
 * payload to JSON and encrypts it with AES-GCM under a key derived from the password and a random
 * salt. Import checks the header, decrypts, finds or creates the item by name, and applies each
 * entry whose Sid and name both match a student.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lime.Core.Data;
using Lime.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Lime.Core.Services;

/// <summary>
/// 한 항목의 본문을 선생님끼리 주고받는 암호화 파일.
/// 구조: "LIMEDOC1" + salt(16) + nonce(12) + tag(16) + AES-GCM(JSON); 키는 PBKDF2-SHA256(암호, salt).
/// </summary>
public static class DocExchangeService
{
    private static readonly byte[] Magic = "LIMEDOC1"u8.ToArray();
    private const int SaltLen = 16, NonceLen = 12, TagLen = 16, Iterations = 200_000;
    /// <summary>
    /// 8 + 16 + 12 = 36 bytes. The tag takes bytes 36..51, and the ciphertext starts at 52.
    /// </summary>
    private static readonly int HeadLen = Magic.Length + SaltLen + NonceLen;

    private record Entry(int Sid, string Name, string Body, Dictionary<string, string> Fields);
    private record Payload(string Name, int ByteLimit, string Kind, List<string> FieldTitles, List<Entry> Docs);

    public static Task<BundleExportResult> ExportAsync(LimeDbContext db, int bundleId, string path, string password)
    {
        var b = db.Bundles.AsNoTracking().FirstOrDefault(x => x.Id == bundleId) ?? throw new InvalidOperationException("항목을 찾을 수 없습니다");
        // Blank bodies are left out, and entries are ordered by Sid.
        var docs = db.Documents.AsNoTracking().Where(d => d.BundleId == bundleId && d.Body.Trim() != "")
            .OrderBy(d => d.Student.Sid).Select(d => new { d.Student.Sid, d.Student.Name, d.Body, d.FieldsJson }).ToList()
            .Select(d => new Entry(d.Sid, d.Name, d.Body, DocService.ReadFields(d.FieldsJson))).ToList();
        var plain = JsonSerializer.SerializeToUtf8Bytes(new Payload(b.Name, b.ByteLimit, b.Kind, b.FieldTitles, docs));

        // Ciphertext has the same length as the plaintext, so the file is header + tag + plaintext
        // length.
        var file = new byte[HeadLen + TagLen + plain.Length];
        Magic.CopyTo(file, 0);
        // One call fills both the salt and the nonce with random bytes.
        RandomNumberGenerator.Fill(file.AsSpan(Magic.Length, SaltLen + NonceLen));
        // Key reads the salt from the file, so it must run after the fill above.
        using (var aes = new AesGcm(Key(password, file), TagLen))
            aes.Encrypt(file.AsSpan(Magic.Length + SaltLen, NonceLen), plain, file.AsSpan(HeadLen + TagLen),
                file.AsSpan(HeadLen, TagLen), file.AsSpan(0, HeadLen));
        File.WriteAllBytes(path, file);
        return Task.FromResult(new BundleExportResult(b.Name, docs.Count));
    }

    /// <summary>같은 이름의 항목(없으면 만든다)에 학번·이름이 맞는 학생의 본문을 반영한다.</summary>
    public static Task<ExchangeResult> ImportAsync(LimeDbContext db, string path, string password)
    {
        var file = File.ReadAllBytes(path);
        // Too short to hold a header and tag, or wrong magic, is rejected before any key
        // derivation.
        if (file.Length < HeadLen + TagLen || !file.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidOperationException("세특 교환 파일이 아닙니다");
        var plain = new byte[file.Length - HeadLen - TagLen];
        try
        {
            using var aes = new AesGcm(Key(password, file), TagLen);
            aes.Decrypt(file.AsSpan(Magic.Length + SaltLen, NonceLen), file.AsSpan(HeadLen + TagLen),
                file.AsSpan(HeadLen, TagLen), plain, file.AsSpan(0, HeadLen));
        }
        catch (CryptographicException) { throw new InvalidOperationException("암호가 맞지 않거나 파일이 손상됐습니다"); }
        var p = JsonSerializer.Deserialize<Payload>(plain) ?? throw new InvalidOperationException("세특 교환 파일이 아닙니다");

        // When an item with the same name already exists, its own limit, kind and titles stay as
        // they are.
        var bundle = db.Bundles.FirstOrDefault(x => x.Name == p.Name);
        if (bundle is null)
        {
            db.Bundles.Add(bundle = new Bundle { Name = p.Name, ByteLimit = p.ByteLimit, Kind = p.Kind, FieldTitles = p.FieldTitles });
            // Saved at once so the new item has an Id before documents are upserted against it.
            db.SaveChanges();
        }
        var students = db.Students.AsNoTracking().ToDictionary(s => s.Sid);
        var docs = new DocService(db);
        int matched = 0, mismatch = 0, none = 0;
        foreach (var e in p.Docs)
        {
            // Unknown Sid counts as NoStudent; a name that differs after trimming counts as
            // NameMismatch and is not written.
            if (!students.TryGetValue(e.Sid, out var st)) none++;
            else if (st.Name.Trim() != e.Name.Trim()) mismatch++;
            else { docs.Upsert(st.Id, bundle.Id, e.Body, e.Fields); matched++; }
        }
        db.SaveChanges();
        return Task.FromResult(new ExchangeResult(p.Name, matched, mismatch, none));
    }

    /// <summary>
    /// PBKDF2-SHA256 with 200,000 iterations and a 32-byte output, giving an AES-256 key.
    /// </summary>
    private static byte[] Key(string password, byte[] file) =>
        Rfc2898DeriveBytes.Pbkdf2(password, file.AsSpan(Magic.Length, SaltLen), Iterations, HashAlgorithmName.SHA256, 32);
}
