/*
 * Appends a " [file:line]" suffix to a ClrMD stack frame's display string when source information
 * can be found. FormatFrame gives up on frames lacking a method, type or module and on dynamic or
 * non-file modules, then gets an IL offset from TryResolveIlOffset, finds a PDB through
 * ResolvePdbPath, and looks for the nearest sequence point at or before that offset. The classic
 * reader is tried first unless the file starts with the portable signature, then the DiaSymReader
 * path. Any failure yields the bare display string. Diagnostic lines print only when
 * YC_PDB_DIAGNOSTICS is "1", at most 80 per process.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Diagnostics.Runtime;
using Microsoft.Diagnostics.Runtime.Utilities.Pdb;
using Microsoft.DiaSymReader;

/// <summary>
/// Portable and classic PDB source locations for managed ClrMD stack frames.
/// </summary>
internal static class StackFrameLineFormatter
{
    /// <summary>
    /// Line value that marks a hidden sequence point; IsPlausibleSourceLine rejects it.
    /// </summary>
    private const int PdbHiddenLineSentinel = 16707566;
    /// <summary>
    /// JIT map marker values carrying no usable IL offset; CorIlMapInvalid is also this class's own
    /// "nothing found" result.
    /// </summary>
    private const int CorIlMapInvalid = -1;
    private const int CorIlMapMappedNoIl = -2;

    /// <summary>
    /// Read once when the type initialises, so changing the variable later in the process has no
    /// effect.
    /// </summary>
    private static readonly bool PdbDiagnosticsEnabled = string.Equals(
        Environment.GetEnvironmentVariable("YC_PDB_DIAGNOSTICS"), "1", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Number of diagnostic lines printed so far; PdbDiag stops printing once it reaches 80.
    /// </summary>
    private static int _pdbDiagLinesLogged;

    private static void PdbDiag(string message)
    {
        if (!PdbDiagnosticsEnabled || _pdbDiagLinesLogged >= 80)
            return;
        _pdbDiagLinesLogged++;
        Console.WriteLine("[YC PDB] " + message);
    }

    private static bool IsPlausibleSourceLine(int line)
    {
        if (line < 1)
            return false;
        if (line == PdbHiddenLineSentinel)
            return false;
        if (line > 1000000)
            return false;
        return true;
    }

    /// <summary>
    /// Only non-negative offsets count as mappable: 0x1A passes, while -1, -2 or any other value
    /// with the sign bit set fails.
    /// </summary>
    private static bool IsMappableIlOffsetFromJitMap(int ilOffset)
    {
        if (ilOffset == CorIlMapInvalid || ilOffset == CorIlMapMappedNoIl)
            return false;
        if (ilOffset < 0)
            return false;
        if ((ilOffset & int.MinValue) != 0)
            return false;
        return true;
    }

    /// <summary>
    /// Turning any exception into CorIlMapInvalid lets TryResolveIlOffset judge every attempt with
    /// a single "off &gt;= 0" test.
    /// </summary>
    private static int TryGetIlOffsetSafe(ClrMethod method, ulong addr)
    {
        try
        {
            return method.GetILOffset(addr);
        }
        catch
        {
            return CorIlMapInvalid;
        }
    }

    /// <summary>
    /// The address is first looked up as given; if no entry matches, the map is treated as relative
    /// to NativeCode. With NativeCode 0x1000 and ip 0x1040 the second lookup uses 0x40, and the ip
    /// &gt;= nativeBase check keeps that subtraction from wrapping.
    /// </summary>
    private static int TryIlOffsetFromNativeMap(ClrMethod method, ulong ip)
    {
        var map = method.ILOffsetMap;
        if (map == null || map.Length == 0)
            return CorIlMapInvalid;

        int fromSample = MapNativeAddressToIlOffset(map, ip);
        if (fromSample >= 0)
            return fromSample;

        ulong nativeBase = method.NativeCode;
        if (nativeBase != 0 && ip >= nativeBase)
        {
            int fromRva = MapNativeAddressToIlOffset(map, ip - nativeBase);
            if (fromRva >= 0)
                return fromRva;
        }

        return CorIlMapInvalid;
    }

    /// <summary>
    /// Linear scan over half-open ranges [StartAddress, EndAddress): the first entry that contains
    /// addr and holds a mappable offset wins, while entries with marker offsets are passed over
    /// rather than ending the search.
    /// </summary>
    private static int MapNativeAddressToIlOffset(ILToNativeMap[] map, ulong addr)
    {
        for (int i = 0; i < map.Length; i++)
        {
            ILToNativeMap entry = map[i];
            if (entry.StartAddress <= addr && addr < entry.EndAddress)
            {
                if (IsMappableIlOffsetFromJitMap(entry.ILOffset))
                    return entry.ILOffset;
            }
        }

        return CorIlMapInvalid;
    }

    /// <summary>
    /// Tries ip and then ip - 1, first through ClrMD and then through the raw map. For a non-leaf
    /// frame the IP is a return address, one past the call, which may begin the next statement, so
    /// ip starts one byte back, inside the calling instruction. Checking ip != 0 avoids wrapping
    /// to ulong.MaxValue.
    /// </summary>
    private static int TryResolveIlOffset(ClrStackFrame frame)
    {
        ClrMethod method = frame.Method;
        if (method == null)
            return CorIlMapInvalid;

        ulong ip = frame.InstructionPointer;
        // A frame is treated as the leaf only when it is the first frame of its thread's stack
        // trace; with a null Thread the comparison is null against the frame, so the IP is
        // decremented too.
        if (ip != 0 && frame.Thread?.StackTrace.FirstOrDefault() != frame)
            ip--;

        int off = TryGetIlOffsetSafe(method, ip);
        if (off >= 0)
            return off;

        if (ip != 0)
        {
            off = TryGetIlOffsetSafe(method, ip - 1UL);
            if (off >= 0)
                return off;
        }

        off = TryIlOffsetFromNativeMap(method, ip);
        if (off >= 0)
            return off;

        if (ip != 0)
        {
            off = TryIlOffsetFromNativeMap(method, ip - 1UL);
            if (off >= 0)
                return off;
        }

        return CorIlMapInvalid;
    }

    /// <summary>
    /// Reads just the first four bytes and compares them to a fixed signature; a shorter file or
    /// any I/O exception counts as not portable, which lets FormatFrame try the classic reader.
    /// </summary>
    private static bool IsPortablePdbFile(string path)
    {
        try
        {
            using (FileStream fs = File.OpenRead(path))
            {
                byte[] magic = new byte[4];
                if (fs.Read(magic, 0, 4) != 4)
                    return false;
                return magic[0] == 0x42 && magic[1] == 0x53 && magic[2] == 0x4A && magic[3] == 0x42;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The module's recorded PDB path wins when the file exists; exceptions while reading it are
    /// ignored, and the fallback is the module path with a .pdb extension, e.g. bin/Foo.dll becomes
    /// bin/Foo.pdb, returned only if present.
    /// </summary>
    private static string ResolvePdbPath(ClrModule module)
    {
        if (module == null)
            return null;

        try
        {
            if (module.Pdb != null && !string.IsNullOrEmpty(module.Pdb.FileName) && File.Exists(module.Pdb.FileName))
                return module.Pdb.FileName;
        }
        catch
        {
        }

        if (!string.IsNullOrEmpty(module.FileName))
        {
            string candidate = Path.ChangeExtension(module.FileName, ".pdb");
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    public static string FormatFrame(ClrStackFrame frame)
    {
        string baseDisplay = frame.DisplayString;
        if (string.IsNullOrEmpty(baseDisplay))
            baseDisplay = "(unknown frame)";

        if (frame.Method == null || frame.Method.Type == null || frame.Method.Type.Module == null)
            return baseDisplay;

        var module = frame.Method.Type.Module;
        if (module.IsDynamic || !module.IsFile)
            return baseDisplay;

        // Diagnostic output is limited to frames whose display string contains one of two fixed
        // substrings, so enabling the variable does not print for every frame.
        bool wantDiag = PdbDiagnosticsEnabled && (baseDisplay.IndexOf("LakesideStore", StringComparison.Ordinal) >= 0 ||
                                                   baseDisplay.IndexOf("Lakeside", StringComparison.Ordinal) >= 0);

        int ilOffset = TryResolveIlOffset(frame);
        if (ilOffset < 0)
        {
            if (wantDiag)
            {
                ILToNativeMap[] mapDbg = frame.Method.ILOffsetMap;
                int mapLenDbg = mapDbg == null ? 0 : mapDbg.Length;
                PdbDiag("No IL offset: " + baseDisplay + " IP=0x" + frame.InstructionPointer.ToString("X") +
                        " ILOffsetMap entries=" + mapLenDbg);
            }

            return baseDisplay;
        }

        string pdbPath = ResolvePdbPath(module);
        if (string.IsNullOrEmpty(pdbPath))
        {
            if (wantDiag)
                PdbDiag("No PDB path for module: " + module.FileName);
            return baseDisplay;
        }

        // The classic reader takes the token as uint and DiaSymReader as int; the unchecked cast
        // keeps the same bits without an overflow check.
        uint tokU = frame.Method.MetadataToken;
        int tokenInt = unchecked((int)tokU);

        // The classic reader runs only for non-portable files; if it fails or returns an
        // implausible line, control falls to the portable path, which runs for both kinds and
        // reuses the out variables declared here.
        if (!IsPortablePdbFile(pdbPath) &&
            TryGetSourceClassicPdb(pdbPath, tokU, ilOffset, out string filePath, out int line) &&
            IsPlausibleSourceLine(line))
        {
            return baseDisplay + FormatSourceLocationSuffix(filePath, line);
        }

        if (TryGetSourcePortablePdb(pdbPath, module, tokenInt, ilOffset, out filePath, out line,
                trace: wantDiag) && IsPlausibleSourceLine(line))
            return baseDisplay + FormatSourceLocationSuffix(filePath, line);

        if (wantDiag)
            PdbDiag("Portable/classic PDB did not yield a line for: " + baseDisplay + " ilOffset=" + ilOffset);

        return baseDisplay;
    }

    /// <summary>
    /// Only the final file name is shown so the stack list stays readable.
    /// </summary>
    private static string FormatSourceLocationSuffix(string pathFromPdb, int line)
    {
        string label = pathFromPdb;
        if (!string.IsNullOrEmpty(pathFromPdb))
        {
            try
            {
                string leaf = Path.GetFileName(pathFromPdb);
                if (!string.IsNullOrEmpty(leaf))
                    label = leaf;
            }
            catch
            {
            }
        }

        return " [" + label + ":" + line + "]";
    }

    /// <summary>
    /// Across all source-file groups, picks the sequence point with the largest offset not above
    /// ilOffset and a plausible line, e.g. points at 0, 8 and 20 with ilOffset 15 pick 8. Unlike
    /// the portable path there is no fallback when every point lies after ilOffset, and any
    /// exception returns false.
    /// </summary>
    private static bool TryGetSourceClassicPdb(string pdbPath, uint metadataToken, int ilOffset,
        out string filePath, out int line)
    {
        filePath = null;
        line = 0;

        try
        {
            using (var reader = new PdbReader(pdbPath))
            {
                var function = reader.GetFunctionFromToken(metadataToken);
                if (function == null || function.SequencePoints == null)
                    return false;

                PdbSequencePoint? bestPt = null;
                PdbSource bestSource = null;

                foreach (var spGroup in function.SequencePoints)
                {
                    if (spGroup == null || spGroup.Lines == null || spGroup.File == null)
                        continue;

                    foreach (var pt in spGroup.Lines)
                    {
                        // LineBegin is unsigned; the unchecked cast turns values above
                        // int.MaxValue negative, so the plausibility check drops them.
                        int pdbLine = unchecked((int)pt.LineBegin);
                        if (!IsPlausibleSourceLine(pdbLine))
                            continue;

                        if (pt.Offset > ilOffset)
                            continue;

                        if (!bestPt.HasValue || pt.Offset > bestPt.Value.Offset)
                        {
                            bestPt = pt;
                            bestSource = spGroup.File;
                        }
                    }
                }

                if (bestPt.HasValue && bestSource != null && !string.IsNullOrEmpty(bestSource.Name))
                {
                    line = unchecked((int)bestPt.Value.LineBegin);
                    if (!IsPlausibleSourceLine(line))
                        return false;

                    filePath = bestSource.Name;
                    return true;
                }
            }
        }
        catch
        {
        }

        return false;
    }

    private static bool TryGetSourcePortablePdb(string pdbPath, ClrModule module, int metadataToken, int ilOffset,
        out string filePath, out int line, bool trace)
    {
        filePath = null;
        line = 0;

        // The reader factory below needs the module's metadata import, so without it the portable
        // path cannot run.
        if (module == null || module.MetadataImport == null)
        {
            if (trace)
                PdbDiag("MetadataImport is null (portable PDB path cannot run) for: " + module.FileName);
            return false;
        }

        try
        {
            using (var pdbStream = File.OpenRead(pdbPath))
            {
                var symReader = SymUnmanagedReaderFactory.CreateReaderWithMetadataImport<ISymUnmanagedReader3>(
                    pdbStream,
                    module.MetadataImport,
                    SymUnmanagedReaderCreationOptions.Default);

                if (symReader == null)
                {
                    if (trace)
                        PdbDiag("SymUnmanagedReader3 is null for PDB: " + pdbPath);
                    return false;
                }

                var symMethod = symReader.GetMethod(metadataToken);
                if (symMethod == null)
                {
                    if (trace)
                        PdbDiag("GetMethod returned null token=0x" + metadataToken.ToString("X8"));
                    return false;
                }

                // Same nearest-at-or-before choice as the classic reader, but hidden points are
                // skipped by their flag. When none lies at or before ilOffset, the lowest-offset
                // non-hidden point is used, so an offset before the first point still reports the
                // method's first line.
                SymUnmanagedSequencePoint? best = null;
                foreach (var sp in symMethod.GetSequencePoints())
                {
                    if (sp.IsHidden)
                        continue;

                    if (sp.Offset <= ilOffset)
                    {
                        if (!best.HasValue || sp.Offset > best.Value.Offset)
                            best = sp;
                    }
                }

                if (!best.HasValue)
                    best = TryFirstNonHiddenSequencePoint(symMethod);

                if (!best.HasValue || best.Value.Document == null)
                {
                    if (trace)
                        PdbDiag("No sequence point for ilOffset=" + ilOffset);
                    return false;
                }

                string name = best.Value.Document.GetName();
                if (string.IsNullOrEmpty(name))
                    return false;

                line = best.Value.StartLine;
                if (!IsPlausibleSourceLine(line))
                    return false;

                filePath = name;
                return true;
            }
        }
        catch (Exception ex)
        {
            if (trace)
                PdbDiag("Portable PDB exception: " + ex.Message);
        }

        return false;
    }

    /// <summary>
    /// Returns the non-hidden point with the smallest offset, or null when the method has no points
    /// or all of them are hidden.
    /// </summary>
    private static SymUnmanagedSequencePoint? TryFirstNonHiddenSequencePoint(ISymUnmanagedMethod symMethod)
    {
        SymUnmanagedSequencePoint? best = null;
        foreach (var sp in symMethod.GetSequencePoints())
        {
            if (sp.IsHidden)
                continue;
            if (!best.HasValue || sp.Offset < best.Value.Offset)
                best = sp;
        }

        return best;
    }
}
