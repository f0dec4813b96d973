/*
 * Copies a validated PM program file into a target folder without ever overwriting different
 * content. `Select` reads the file, checks its name and header, and records its length and
 * SHA-256. `SendCore` re-reads the source and refuses it if either value has changed. A matching
 * file already at the destination counts as a verified retry. Otherwise the bytes go to a
 * temporary file in the target folder, which is hashed, renamed to the final name and read back
 * once more. `SendCore` reports failures through `TransferResult.Message` and `Verified` instead
 * of throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

/// <summary>
/// `Select` leaves `PackageSummary` null; it is filled only when the program comes from a package.
/// </summary>
internal sealed class SelectedProgram {
    internal string Path, Name;
    internal long Length;
    internal string Hash, PackageSummary;
}

internal sealed class TransferResult {
    internal string Name, Destination, Hash, Message;
    /// <summary>
    /// `FinalCreated` is true once the rename succeeded, even if the final read-back check then
    /// fails.
    /// </summary>
    internal bool Verified, AlreadyPresent, FinalCreated;
}

internal static class ProgramTransfer {
    internal const int MaxBytes = 2097152;
    internal const string DefaultTarget = @"\\192.168.1.5\work";

    /// <summary>
    /// Lowercase hex; hashes are compared with exact string equality, so stored hashes must be
    /// lowercase too.
    /// </summary>
    internal static string Hash(byte[] bytes) {
        using (var sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    }
    internal static byte[] ReadBytes(string path) {
        using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            if (input.Length == 0 || input.Length > MaxBytes) { throw new IOException("PM mora vsebovati od 1 bajta do 2 MB."); }
            var bytes = new byte[(int)input.Length]; int offset = 0;
            while (offset < bytes.Length) { int read = input.Read(bytes, offset, bytes.Length - offset); if (read == 0) { throw new IOException("Branje datoteke ni bilo popolno."); } offset += read; }
            return bytes;
        }
    }
    internal static void Validate(string name, byte[] bytes) {
        // The name must be a bare file name ending in `.pm` plus digits in any case;
        // `L0000001.PM1` passes and `L0000001.exe` fails. The first nine bytes must be the header.
        if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !Regex.IsMatch(name, @"\.pm[0-9]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) { throw new IOException("Izberi izvirno datoteko CutExpert PM1, PM2 ..."); }
        if (bytes.Length < 9 || bytes.Length > MaxBytes || System.Text.Encoding.ASCII.GetString(bytes, 0, 9) != "**03.01**") { throw new IOException("Glava PM ni prepoznana (**03.01**). Prenos ni dovoljen; preveri izvoz CutExpert."); }
    }
    internal static SelectedProgram Select(string path) {
        string full = Path.GetFullPath(path), name = Path.GetFileName(full); byte[] bytes = ReadBytes(full); Validate(name, bytes);
        return new SelectedProgram { Path = full, Name = name, Length = bytes.LongLength, Hash = Hash(bytes) };
    }
    internal static string NormalizeTargetPath(string target) {
        // Accepts a UNC path or a drive letter followed by a separator. It rejects drive-relative
        // forms like `Y:x`, device paths, quotes and line breaks.
        if (string.IsNullOrWhiteSpace(target) || !Path.IsPathRooted(target) || !(target.StartsWith(@"\\", StringComparison.Ordinal) || Regex.IsMatch(target, @"^[A-Za-z]:[\\/]")) || target.IndexOfAny(new[] { '\r', '\n', '"' }) >= 0 || target.StartsWith(@"\\?\", StringComparison.Ordinal) || target.StartsWith(@"\\.\", StringComparison.Ordinal)) { throw new IOException("Izberi obstoječo mapo s polno potjo, na primer Y:\\ ali \\\\192.168.1.5\\work."); }
        // `\\server` yields one segment and is rejected, while `\\server\share` yields two.
        if (target.StartsWith(@"\\", StringComparison.Ordinal) && target.Substring(2).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Length < 2) { throw new IOException("Omrežna pot mora vključevati strežnik in skupno mapo."); }
        return Path.GetFullPath(target);
    }
    internal static string TargetDirectory(string target) {
        string normalized = NormalizeTargetPath(target); if (!Directory.Exists(normalized)) { throw new DirectoryNotFoundException("Ciljna mapa ni dosegljiva. Preveri omrežje in pravice Windows."); } return normalized;
    }

    internal static TransferResult Send(SelectedProgram selected, string target) { return SendCore(selected, target, null, null); }
    /// <summary>
    /// `beforeMove` and `afterMove` receive the destination path around the rename.
    /// </summary>
    internal static TransferResult SendCore(SelectedProgram selected, string target, Action<string> beforeMove, Action<string> afterMove) {
        TransferResult result = new TransferResult { Name = selected.Name, Hash = selected.Hash }; string temporary = null; bool temporaryCreated = false;
        try {
            byte[] bytes = ReadBytes(selected.Path); Validate(selected.Name, bytes);
            if (bytes.Length != selected.Length || Hash(bytes) != selected.Hash) { throw new IOException("Izvirni PM se je po izboru spremenil. Ponovno ga izberi in preveri pripravo."); }
            string directory = TargetDirectory(target), destination = Path.Combine(directory, selected.Name); result.Destination = destination;
            // Differing content throws and is caught below, so the existing file stays untouched.
            // An empty or oversized existing file also fails through the outer catch. Only a
            // missing file lets the copy proceed.
            try { byte[] existing = ReadBytes(destination); if (Hash(existing) != selected.Hash) { throw new IOException("Ime že obstaja z drugačno vsebino. Obstoječi program ni bil prepisan. Pripravi nov paket oziroma nov izvoz z drugim imenom."); } result.AlreadyPresent = true; result.Verified = true; result.Message = "Že preneseno: obstoječa datoteka ima enak SHA-256."; return result; }
            catch (FileNotFoundException) { }
            // The random name plus `FileMode.CreateNew` never reuses an existing file, and keeping
            // the temporary file in the target folder makes the later move a rename there.
            temporary = Path.Combine(directory, ".norralio-" + Guid.NewGuid().ToString("N") + ".luftpart");
            // The flag is set before writing so that a partial temporary file is deleted in
            // `finally`.
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { temporaryCreated = true; output.Write(bytes, 0, bytes.Length); output.Flush(true); }
            if (Hash(ReadBytes(temporary)) != selected.Hash) { throw new IOException("Začasna kopija se ne ujema z izvirnikom. Končni PM ni bil ustvarjen."); }
            if (beforeMove != null) { beforeMove(destination); }
            // `File.Move` does not replace an existing file. If the destination appeared meanwhile
            // with the same hash, the transfer counts as already present; otherwise the original
            // error is rethrown.
            try { File.Move(temporary, destination); } catch (IOException) { try { if (Hash(ReadBytes(destination)) == selected.Hash) { result.AlreadyPresent = true; result.Verified = true; result.Message = "Že preneseno: cilj je bil med prenosom ustvarjen z enakim SHA-256."; return result; } } catch (IOException) { } catch (UnauthorizedAccessException) { } throw; }
            // After the rename there is no temporary file left to delete.
            temporaryCreated = false; result.FinalCreated = true; if (afterMove != null) { afterMove(destination); }
            if (Hash(ReadBytes(destination)) != selected.Hash) { throw new IOException("Končna kopija se ne ujema z izvirnikom."); }
            result.Verified = true; result.Message = "Preneseno in ponovno prebrano: SHA-256 se ujema.";
            return result;
        } catch (Exception ex) { result.Verified = false; result.Message = (result.FinalCreated ? "PM je bil zapisan, vendar preverjanje ni uspelo. Pred uporabo preglej ciljno datoteko. " : "Prenos ni potrjen. Obstoječega programa ne prepisujem. Preveri cilj pred ponovitvijo. ") + ex.Message; return result; }
        finally { if (temporaryCreated && temporary != null) { try { File.Delete(temporary); } catch (Exception cleanupError) { result.Message += " Začasne datoteke ni mogoče odstraniti: " + temporary + ". " + cleanupError.Message; } } }
    }
}
