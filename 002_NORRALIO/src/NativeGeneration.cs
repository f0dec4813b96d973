/*
 * Saves one CNC program package into a folder chosen beforehand and reports the outcome as a
 * GenerationResult code. Status and Select read and change the stored destination. Save and
 * SaveCore parse the package, then check for an existing target file and then for an earlier
 * receipt. Only if neither exists do they write a write-through temporary file in the target
 * folder, verify its hash, record a "moving" receipt, rename it to the final name, reread and hash
 * it, and record "verified". The interlocked saving flag allows one save at a time and turns
 * Select away while a save runs.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;
using System.Windows.Forms;

// Native one-click CNC exporter. The renderer sends validated package JSON; the native host owns folder, file and confirmation authority.
internal sealed class NativeGeneration {
  /// <summary>
  /// The same root directory holds both the stored destination setting and the receipt store.
  /// </summary>
  internal NativeGeneration(string root)
    : this(new GenerationDestination(root), new GenerationReceipts(root)) {}

  // Allows a receipt store to be supplied, e.g. by tests that inject failures.
  internal NativeGeneration(GenerationDestination destination,
      IGenerationReceipts receipts) {
    this.destination = destination;
    this.receipts = receipts;
  }

  private readonly GenerationDestination destination;
  private readonly IGenerationReceipts receipts;
  /// <summary>
  /// 0 when idle and 1 while SaveCore runs; only SaveCore changes it, setting it through
  /// CompareExchange and clearing it in its finally block.
  /// </summary>
  private int saving;
  internal bool Saving {
    get { return Volatile.Read(ref saving) != 0; }
  }

  /// <summary>
  /// A null folder from Load means nothing was chosen yet. Any exception from Load is also reported
  /// as "not-configured", so unreadable settings ask for a new choice just as missing ones do.
  /// </summary>
  internal GenerationResult Status() {
    try {
      string folder = destination.Load();
      return new GenerationResult { Ok = folder != null, Code = folder == null ? "not-configured" : "ready", Folder = folder,
          Message = folder == null ? "Enkrat izberi mapo za datoteke PM." : "Generation bo shranil PM v izbrano mapo." };
    } catch (Exception) {
      return new GenerationResult { Ok = false, Code = "not-configured", Message = "Nastavitev mape ni veljavna. Ponovno izberi mapo za PM." };
    }
  }

  internal GenerationResult Select(string folder) {
    // Returns "busy" instead of changing the folder while a save is running.
    if (Saving) return new GenerationResult { Ok = false, Code = "busy", Message = "Počakaj, da se trenutni izvoz konča." };
    // Returns Status so the caller sees the folder as reloaded from storage after Select, not the
    // argument it passed in.
    try { destination.Select(folder); return Status(); }
    catch (Exception error) { return new GenerationResult { Ok = false, Code = "failed", Message = "Mape ni mogoče shraniti. " + error.Message }; }
  }

  internal GenerationResult Save(string json) {
    return SaveCore(json, null, null);
  }

  /// <summary>
  /// The beforeMove hook runs after the temporary copy is verified and before the "moving" receipt;
  /// afterMove runs after the rename and before the final reread. Both receive the final target
  /// path, and an exception from either takes the normal failure path.
  /// </summary>
  internal GenerationResult SaveCore(string json,
      Action<string> beforeMove, Action<string> afterMove) {
    // The busy return sits outside the try, so a second caller never reaches the finally block and
    // never clears the flag held by the running save.
    if (Interlocked.CompareExchange(ref saving, 1, 0) != 0)
      return new GenerationResult { Ok = false, Code = "busy", Message = "Izvoz že poteka. Počakaj na rezultat." };
    var result = new GenerationResult { Ok = false, Code = "failed" };
    string temporary = null;
    // temporaryDurable is true while a temporary file exists under its temporary name, which tells
    // finally to delete it. committed becomes true once the "moving" receipt is stored; from then
    // on any exception is reported as "indeterminate" rather than "failed".
    bool temporaryDurable = false;
    bool committed = false;
    try {
      var package = CncPackage.Parse(
          new UTF8Encoding(false, true).GetBytes(json));
      var folder = destination.Load();
      result.Folder = folder;
      result.FileName = package.Name;
      if (folder == null) { result.Code = "not-configured"; result.Message = "Pred prvim izvozom izberi mapo za datoteke PM."; return result; }
      // A folder that has gone missing is reported as a failure and is never created here.
      if (!Directory.Exists(folder)) throw new IOException("Ciljna mapa ni dosegljiva. Preveri omrežje in dovoljenja Windows ter poskusi znova.");
      string target = Path.Combine(folder, package.Name);
      // Existing identical content makes the operation idempotent even across a
      // process restart; different content must never be overwritten.
      if (TryExisting(target, package.Sha256, result)) {
        if (result.Ok) receipts.Record(folder, package.Name,
            package.Sha256, "verified");
        return result;
      }
      // Reached only when the target file is absent. A matching receipt in either state means the
      // program may already have been taken away, so it is not written again and the result is
      // "indeterminate".
      var receipt = receipts.Find(folder, package.Name, package.Sha256);
      if (receipt != null) {
        result.Code = "indeterminate";
        result.Message = receipt.State == "verified"
          ? "Že izvoženo; datoteke ni več v ciljni mapi. Ta PM je bil zapisan "
            + "in preverjen. Zaradi preprečevanja podvojenega razreza ga ne "
            + "ustvarjam ponovno. Preveri arhiv oziroma prevzem na CNC."
          : "Prejšnji zapis ni bil potrjen, datoteke pa trenutno ni v mapi. "
            + "Preveri prevzem oziroma arhiv CNC; ponovljene kopije ne "
            + "ustvarjam.";
        return result;
      }

      // Write to the selected volume first. Process termination can leave only
      // an explicit temporary artifact; the final name never needs cleanup.
      temporary = Path.Combine(folder, ".norralio-" + Guid.NewGuid().ToString("N") + ".luftpart");
      // CreateNew fails if the random name already exists. The flag is set immediately after
      // creation, so a failed write still leaves a file that finally deletes. WriteThrough and
      // Flush(true) ask the OS to write the bytes through to storage before the file is closed.
      using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
        temporaryDurable = true;
        stream.Write(package.ProgramBytes, 0, package.ProgramBytes.Length);
        stream.Flush(true);
      }
      // The hash is taken from bytes reread from disk, not from the in-memory program.
      if (ProgramTransfer.Hash(ProgramTransfer.ReadBytes(temporary)) != package.Sha256)
        throw new IOException("Preverjanje začasne kopije PM ni uspelo.");
      if (beforeMove != null) beforeMove(target);
      // Persist the exact destination and digest before any network operation
      // that might fail after having already taken effect.
      receipts.Record(folder, package.Name, package.Sha256, "moving");
      committed = true;
      try {
        // File.Move does not replace an existing file and throws IOException instead. After a
        // successful rename the flag is cleared so finally does not delete a file that now carries
        // the final name.
        File.Move(temporary, target); temporaryDurable = false;
      } catch (IOException) {
        // If an independent writer created identical bytes in the race, that
        // is verified as success. Different bytes are still never replaced.
        if (TryExisting(target, package.Sha256, result)) {
          if (result.Ok) receipts.Record(folder, package.Name,
              package.Sha256, "verified");
          return result;
        }
        throw;
      }
      if (afterMove != null) afterMove(target);
      // A failure here follows the commit, so it is reported as "indeterminate". A retry then
      // finds the file through TryExisting or finds the receipt.
      if (ProgramTransfer.Hash(ProgramTransfer.ReadBytes(target)) != package.Sha256)
        throw new IOException("Preverjanje končnega PM ni uspelo.");
      receipts.Record(folder, package.Name, package.Sha256, "verified");

      result.Ok = true; result.Code = "saved"; result.Message = "PM je shranjen v izbrano mapo. Ponovno branje je potrdilo enako vsebino.";
      return result;
    } catch (Exception error) {
      // For example, an exception from afterMove gives Code "indeterminate" and a message that
      // begins with the unfinished-confirmation text, while an unreadable package gives "failed"
      // with the not-saved prefix.
      result.Ok = false; result.Code = committed ? "indeterminate" : "failed";
      result.Message = (committed ? "Zapis je bil začet, potrditve pa ni bilo mogoče dokončati. Ponovni poskus najprej preveri obstoječi PM in ga ne prepiše. " : "PM ni bil shranjen. ") + error.Message;
      return result;
    } finally {
      if (temporaryDurable && temporary != null) {
        try { File.Delete(temporary); }
        catch { result.Message += " Začasna datoteka .luftpart je ostala v mapi; to ni končni program PM."; }
      }
      // Runs on every exit after the flag was taken, including early returns and exceptions.
      Interlocked.Exchange(ref saving, 0);
    }
  }

  // Treat identical bytes as already saved and different bytes as a conflict.
  // A target that is a reparse point is refused.
  private static bool TryExisting(string path, string hash, GenerationResult result) {
    try {
      if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        throw new IOException("Ciljna datoteka je povezava. Izvoza ne prepisujem.");
      var bytes = ProgramTransfer.ReadBytes(path);
      if (ProgramTransfer.Hash(bytes) != hash) {
        result.Ok = false; result.Code = "conflict";
        result.Message = "Datoteka z enakim imenom že obstaja z drugo "
          + "vsebino. Nič ni bilo prepisano; preveri ciljno mapo.";
      } else {
        result.Ok = true; result.Code = "already-saved";
        result.Message = "Ta PM je že v mapi. Ponovno branje je potrdilo "
          + "enako vsebino; dodatna kopija ni bila ustvarjena.";
      }
      return true;
    } catch (FileNotFoundException) { return false; }
  }
}
