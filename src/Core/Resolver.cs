/*
 * Finds functions, classes and data globals in the loaded game module by their structure instead
 * of fixed addresses. It returns virtual addresses, or zero (null for classes) when a match is
 * missing or ambiguous. Class turns MSVC RTTI names into vftables by following type-descriptor and
 * complete-object-locator records, and several lookups then use a class's vftable references to
 * find the functions that own or build it. The string lookups share FunctionsUsing, which caches
 * the functions referencing each string. The call-graph lookups start from an address resolved
 * earlier, so a zero in one step makes the next step return zero. Searches and RVA/VA conversions
 * go through GameImage; misses are logged with Logger.Log and hits with Logger.Debug.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVROTEC.Accessibility.Core
{
    internal static class Resolver
    {
        /// <summary>
        /// Holds each resolved class by mangled name. Failures are stored as null too, so a name
        /// that missed once returns null again with no new scan and no new log line.
        /// </summary>
        private static readonly Dictionary<string, GameClass> _classCache
            = new Dictionary<string, GameClass>(StringComparer.Ordinal);
        /// <summary>
        /// Maps each string to the function RVAs that use it and is filled by FunctionsUsing. The
        /// lists handed out are the cached instances themselves, so any caller that filters one
        /// must copy it first, as FunctionsReferencingAll does.
        /// </summary>
        private static readonly Dictionary<string, List<uint>> _stringUsers
            = new Dictionary<string, List<uint>>(StringComparer.Ordinal);

        /// <summary>
        /// Builds the RTTI type-descriptor name of a class declared inside namespace ui; for
        /// example, Ui("Foo") gives ".?AVFoo@ui@@".
        /// </summary>
        public static string Ui(string className)
        {
            return ".?AV" + className + "@ui@@";
        }

        /// <summary>
        /// Same for a class at global scope: Global("Foo") gives ".?AVFoo@@". The fixed .?AV prefix
        /// is the MSVC form for types declared with class, not struct.
        /// </summary>
        public static string Global(string className)
        {
            return ".?AV" + className + "@@";
        }

        /// <summary>
        /// Only forwards to GameImage.Initialize and returns its result.
        /// </summary>
        public static bool Initialize()
        {
            return GameImage.Initialize();
        }

        /// <summary>
        /// Front end to ResolveClass that remembers results. The first call for a name does the
        /// scan and stores the result, even a null one, so later calls cost one dictionary lookup.
        /// </summary>
        public static GameClass Class(string mangledName)
        {
            GameClass known;
            if (_classCache.TryGetValue(mangledName, out known))
            {
                return known;
            }

            GameClass resolved = ResolveClass(mangledName);
            _classCache[mangledName] = resolved;
            return resolved;
        }

        /// <summary>
        /// Walks the RTTI chain backwards: name string, then type descriptor, then complete-object
        /// locator, then the pointer to that locator stored just before the vftable. Every step
        /// must give exactly one result; otherwise the method logs and returns null.
        /// </summary>
        private static GameClass ResolveClass(string mangledName)
        {
            // The name must occur exactly once in the image; zero or several copies leave no
            // single descriptor to follow.
            uint[] typeNames = GameImage.FindStringRvas(mangledName);
            if (typeNames.Length != 1)
            {
                Logger.Log("Resolver", "MISS " + mangledName + ": type descriptor name found " + typeNames.Length + " times");
                return null;
            }

            // The type descriptor starts 16 bytes before its name string.
            uint descriptorRva = typeNames[0] - 16u;

            // Example: a name at RVA 0x1A0010 gives descriptor 0x1A0000. A dword 0x1A0000 found at
            // 0x150034 gives locator 0x150028, which is kept if the dword at 0x150028 is 1 and the
            // dword at 0x15003C is 0x150028.
            var locators = new List<uint>();
            // FindU32 yields every place that holds the descriptor's RVA as a 32-bit value, and
            // only some of those are locators.
            foreach (uint p in GameImage.FindU32(descriptorRva))
            {
                // A locator's type-descriptor RVA sits 12 bytes into it.
                if (p < 12u)
                {
                    // Guards the uint subtraction below, which would wrap around for p below 12.
                    continue;
                }

                // On x64 a locator carries signature 1 at +0 and its own RVA at +20, which is what
                // the following test checks.
                uint locator = p - 12u;
                // Necessary, not sufficient: this slot may belong to one of the
                // class's own base-class descriptors. Keep candidates only.
                if (GameImage.ReadU32(locator) == 1u && GameImage.ReadU32(locator + 20) == locator)
                {
                    locators.Add(locator);
                }
            }

            if (locators.Count == 0)
            {
                Logger.Log("Resolver", "MISS " + mangledName + ": no complete-object-locator");
                return null;
            }

            // The primary (complete-object) locator has offset 0; anything
            // other than exactly one is ambiguous and resolves to nothing.
            List<uint> primary = locators.FindAll(c => GameImage.ReadU32(c + 4) == 0u);
            // Example: a class with two bases can have candidates at offsets 0 and 0x10, and only
            // the first passes. Two offset-0 candidates fail as well.
            if (primary.Count != 1)
            {
                Logger.Log("Resolver", "MISS " + mangledName + ": " + primary.Count + " primary locators (of " + locators.Count + ")");
                return null;
            }

            // In the image, the 8 bytes just before a vftable hold the locator's absolute address,
            // so a 64-bit search for the locator's VA finds that slot. Zero hits or several hits
            // are both treated as a miss.
            List<uint> locatorPointers = GameImage.FindU64(GameImage.ToVa(primary[0]));
            if (locatorPointers.Count != 1)
            {
                Logger.Log("Resolver", "MISS " + mangledName + ": " + locatorPointers.Count + " vftable meta pointers");
                return null;
            }

            // Slot 0 of the vftable is the 8 bytes right after the locator pointer.
            uint vftRva = locatorPointers[0] + 8u;
            // A zero count means not even the first entry points at executable code, so the
            // address is not taken as a vftable.
            int slotCount = CountSlots(vftRva);
            if (slotCount == 0)
            {
                Logger.Log("Resolver", "MISS " + mangledName + ": vftable has no virtual slots");
                return null;
            }

            uint ctorRva, dtorRva;
            // A failure here does not fail the class; the constructor and destructor simply stay
            // zero.
            FindCtorDtor(mangledName, vftRva, out ctorRva, out dtorRva);

            var found = new GameClass(mangledName, vftRva, slotCount, ctorRva, dtorRva);
            Logger.Debug("Resolver", "HIT " + mangledName + ": vftable=0x" + found.Vftable.ToString("X16")
                + " slots=" + slotCount + " ctor=" + Fmt(found.Ctor) + " dtor=" + Fmt(found.Dtor));
            return found;
        }

        /// <summary>
        /// Counts consecutive entries that point at executable code in the image. It stops at the
        /// first entry that is zero, outside the image or not executable, and caps the count at
        /// 256. Example: entries code, code, 0 give 2.
        /// </summary>
        private static int CountSlots(uint vftRva)
        {
            for (int slot = 0; slot < 256; slot++)
            {
                ulong entry = GameImage.ReadU64(vftRva + (uint)(slot * 8));
                uint entryRva;
                if (entry == 0 || !GameImage.TryToRva((nuint)entry, out entryRva) || !GameImage.IsExecutable(entryRva))
                {
                    return slot;
                }
            }
            return 256;
        }

        // A class's vftable is expected to be written by exactly two functions:
        // its constructor and its destructor. If the two cannot be told apart
        // both are left at zero rather than guessed.
        private static void FindCtorDtor(string name, uint vftRva, out uint ctor, out uint dtor)
        {
            ctor = 0;
            dtor = 0;

            // Every function that references the vftable RVA counts as a writer; any count other
            // than two leaves both results at zero.
            List<uint> writers = GameImage.FunctionsReferencing(vftRva);
            if (writers.Count != 2)
            {
                Logger.Log("Resolver", "WARN " + name + ": " + writers.Count + " vftable xrefs (expected 2); ctor/dtor unavailable");
                return;
            }

            uint targetRva;
            // Slot 0's entry is converted to an RVA; a value outside the image leaves both results
            // zero and writes no log line.
            if (!GameImage.TryToRva((nuint)GameImage.ReadU64(vftRva), out targetRva))
            {
                return;
            }

            // Slot 0 holds the deleting destructor: the writer that is it, or
            // that it calls, is the destructor.
            List<uint> callees = GameImage.DirectCallTargets(targetRva);
            // Example: writers A and B, with slot 0 pointing at D, and D calling A, give
            // destructor A and constructor B. If both writers match, the constructor stays zero;
            // if neither matches, the destructor stays zero. The check below clears both in either
            // case.
            for (int index = 0; index < writers.Count; index++)
            {
                uint writer = writers[index];
                if (writer == targetRva || callees.Contains(writer))
                {
                    dtor = writer;
                }
                else
                {
                    ctor = writer;
                }
            }

            if (ctor == 0 || dtor == 0)
            {
                Logger.Log("Resolver", "WARN " + name + ": could not separate ctor from dtor");
                ctor = 0;
                dtor = 0;
            }
        }

        /// <summary>
        /// Returns the single function that references a class's vftable; the label only names the
        /// lookup in log lines. Class logs its own misses, so a null class returns zero here
        /// without another line.
        /// </summary>
        public static nuint LocalClassOwner(string label, string mangledName)
        {
            GameClass type = Class(mangledName);
            if (type == null)
            {
                return 0;
            }

            uint vftRva;
            // Vftable is recomputed from the stored RVA on each read, so it is converted back to
            // an RVA for the reference search.
            if (!GameImage.TryToRva(type.Vftable, out vftRva))
            {
                Logger.Log("Resolver", "MISS " + label + ": vftable outside the image");
                return 0;
            }

            // Constructors and destructors both reference a vftable, so this succeeds only when a
            // single function does either job.
            List<uint> referencers = GameImage.FunctionsReferencing(vftRva);
            if (referencers.Count != 1)
            {
                Logger.Log("Resolver", "MISS " + label + ": " + referencers.Count + " functions reference the local class vftable — not unique");
                return 0;
            }

            nuint va = GameImage.ToVa(referencers[0]);
            Logger.Debug("Resolver", "HIT " + label + ": 0x" + va.ToString("X16") + " (local-class owner)");
            return va;
        }

        /// <summary>
        /// Resolves a data global by taking the first data-global load in the function that
        /// contains the anchor. The anchor may therefore point anywhere inside that function, not
        /// only at its start.
        /// </summary>
        public static nuint GlobalLoadedBy(string label, nuint anchoredFn)
        {
            if (anchoredFn == 0)
            {
                Logger.Log("Resolver", "MISS " + label + ": null anchor function");
                return 0;
            }

            uint anchoredRva;
            if (!GameImage.TryToRva(anchoredFn, out anchoredRva))
            {
                Logger.Log("Resolver", "MISS " + label + ": anchor outside the image");
                return 0;
            }

            // A zero start means the address lies in no function range known from the image's
            // unwind data.
            uint start = GameImage.FunctionStartRva(anchoredRva);
            if (start == 0)
            {
                Logger.Log("Resolver", "MISS " + label + ": anchor has no .pdata bounds");
                return 0;
            }

            nuint va = GameImage.FirstDataGlobalLoad(start);
            if (va == 0)
            {
                Logger.Log("Resolver", "MISS " + label + ": function loads no data global");
                return 0;
            }

            Logger.Debug("Resolver", "HIT " + label + ": 0x" + va.ToString("X16") + " (global loaded by anchor)");
            return va;
        }

        /// <summary>
        /// Returns the function that references every given string. At least one string is
        /// required, and a string missing from the image counts as a miss instead of being skipped.
        /// </summary>
        public static nuint ByStrings(string label, params string[] strings)
        {
            List<uint> candidates = FunctionsReferencingAll(label, strings);
            if (candidates == null)
            {
                return 0;
            }
            if (candidates.Count != 1)
            {
                Logger.Log("Resolver", "MISS " + label + ": " + candidates.Count + " functions reference all strings — anchor is not unique");
                return 0;
            }

            nuint va = GameImage.ToVa(candidates[0]);
            Logger.Debug("Resolver", "HIT " + label + ": 0x" + va.ToString("X16") + " (strings)");
            return va;
        }

        // For anchors that must reference some strings and must not reference
        // others.
        public static nuint ByStringsExcept(string label, string[] include, params string[] exclude)
        {
            // The include strings are intersected first, and then every function using any exclude
            // string is removed. An exclude string absent from the image removes nothing. Example:
            // include {a} used by F1, F2 and F3, with exclude {b} used by F2 and F3, leaves F1.
            List<uint> candidates = FunctionsReferencingAll(label, include);
            if (candidates == null)
            {
                return 0;
            }

            for (int index = 0; index < exclude.Length; index++)
            {
                List<uint> users = FunctionsUsing(exclude[index]);

                if (users != null)
                {
                    foreach (uint fn in users)
                    {
                        // Removing items here leaves the cached user lists unchanged, because
                        // FunctionsReferencingAll returns its own copy.
                        candidates.Remove(fn);
                    }
                }
            }

            if (candidates.Count != 1)
            {
                Logger.Log("Resolver", "MISS " + label + ": " + candidates.Count + " functions match after exclusions — anchor is not unique");
                return 0;
            }

            nuint va = GameImage.ToVa(candidates[0]);
            Logger.Debug("Resolver", "HIT " + label + ": 0x" + va.ToString("X16") + " (strings, " + exclude.Length + " excluded)");
            return va;
        }

        /// <summary>
        /// Finds the single function that calls callee directly. It returns zero when the callee is
        /// zero, lies outside the module, or has any number of callers other than one.
        /// </summary>
        public static nuint UniqueCaller(string label, nuint callee)
        {
            if (callee == 0)
            {
                Logger.Log("Resolver", "MISS " + label + ": callee unresolved");
                return 0;
            }
            uint calleeRva;
            if (!GameImage.TryToRva(callee, out calleeRva))
            {
                Logger.Log("Resolver", "MISS " + label + ": callee 0x" + callee.ToString("X16") + " outside module");
                return 0;
            }

            List<uint> callers = GameImage.FunctionsCalling(calleeRva);
            if (callers.Count != 1)
            {
                Logger.Log("Resolver", "MISS " + label + ": callee has " + callers.Count + " callers — not unique");
                return 0;
            }

            nuint va = GameImage.ToVa(callers[0]);
            Logger.Debug("Resolver", "HIT " + label + ": 0x" + va.ToString("X16") + " (unique caller)");
            return va;
        }

        // The direct callee of CALLER that references the anchor string.
        public static nuint CalleeUsing(string label, nuint caller, string anchorString)
        {
            if (caller == 0)
            {
                Logger.Log("Resolver", "MISS " + label + ": caller unresolved");
                return 0;
            }
            uint callerRva;
            if (!GameImage.TryToRva(caller, out callerRva))
            {
                Logger.Log("Resolver", "MISS " + label + ": caller 0x" + caller.ToString("X16") + " outside module");
                return 0;
            }

            // users holds every function that references the string, either directly or through a
            // stored pointer. Intersecting it with the caller's call targets picks out the callee.
            List<uint> users = FunctionsUsing(anchorString);
            if (users == null)
            {
                Logger.Log("Resolver", "MISS " + label + ": string not present: \"" + anchorString + "\"");
                return 0;
            }

            var matched = new List<uint>();
            // Call targets can repeat when the caller calls a function more than once, so matched
            // keeps each callee once and repeated calls do not count as ambiguity.
            foreach (uint callee in GameImage.DirectCallTargets(callerRva))
            {
                if (users.Contains(callee) && !matched.Contains(callee))
                {
                    matched.Add(callee);
                }
            }

            if (matched.Count != 1)
            {
                Logger.Log("Resolver", "MISS " + label + ": " + matched.Count + " callees reference \"" + anchorString + "\" — anchor is not unique");
                return 0;
            }

            nuint va = GameImage.ToVa(matched[0]);
            Logger.Debug("Resolver", "HIT " + label + ": 0x" + va.ToString("X16") + " (callee using string)");
            return va;
        }

        // A unique direct callee of CALLER matching the predicate (RVA); zero
        // when none or several match.
        internal static nuint UniqueCallee(string label, nuint caller, Func<uint, bool> matches)
        {
            // Unlike the similar lookups, this returns zero without logging when the caller is
            // zero or outside the image.
            uint callerRva;
            if (caller == 0 || !GameImage.TryToRva(caller, out callerRva))
            {
                return 0;
            }
            // Distinct comes before the predicate so a callee called several times counts once.
            // The predicate receives RVAs, not VAs.
            uint[] found = GameImage.DirectCallTargets(callerRva).Distinct().Where(matches).ToArray();
            if (found.Length != 1)
            {
                Logger.Log("Resolver", "MISS " + label + ": " + found.Length + " matching callees");
                return 0;
            }
            nuint va = GameImage.ToVa(found[0]);
            Logger.Debug("Resolver", "HIT " + label + ": 0x" + va.ToString("X16") + " (unique callee)");
            return va;
        }

        // The callback registered under NAME: a "lea r8, callback; lea rdx, name;
        // call register" sequence around a reference to the name string.
        internal static unsafe nuint RegisteredCallback(string name)
        {
            // A set, so a callback reached through several copies of the name, or several
            // references to it, counts once.
            var found = new HashSet<uint>();
            foreach (uint nameString in GameImage.FindStringRvas(name))
            {
                foreach (uint xref in GameImage.XrefInstructions(nameString))
                {
                    // Skips references too close to the image start for the 7-byte look-back. It
                    // also skips any reference not inside a known function, and any where the
                    // points 7 bytes before and 7 bytes after fall in different functions.
                    if (xref < 7 || GameImage.FunctionStartRva(xref) == 0
                        || GameImage.FunctionStartRva(xref - 7) != GameImage.FunctionStartRva(xref + 7))
                    {
                        continue;
                    }

                    // The reference is taken as the start of the lea rdx instruction. The window
                    // therefore begins at the 7-byte lea r8 before it and reaches the call opcode
                    // 14 bytes later.
                    byte* loads = (byte*)GameImage.ToVa(xref - 7);
                    if (loads[0] != 0x4C || loads[1] != 0x8D || loads[2] != 0x05 || loads[7] != 0x48
                        || loads[8] != 0x8D || loads[9] != 0x15 || loads[14] != 0xE8)
                    {
                        continue;
                    }

                    // Both displacements are RIP-relative. lea r8 ends at xref, so callback = xref
                    // + disp. The call starts at xref+7 and ends at xref+12, so registrar = xref +
                    // 12 + disp. Example: xref 0x2000 with a lea displacement of 0x300 gives a
                    // callback at 0x2300.
                    long callbackRva = (long)xref + *(int*)(loads + 3);
                    long registrarRva = (long)xref + 12 + *(int*)(loads + 15);
                    // Both values must fit in uint and each must be exactly the start of a known
                    // function. Loads that point at data or into the middle of code are dropped.
                    if (callbackRva > 0 && callbackRva <= uint.MaxValue && registrarRva > 0 && registrarRva <= uint.MaxValue
                        && (long)GameImage.FunctionStartRva((uint)callbackRva) == callbackRva
                        && (long)GameImage.FunctionStartRva((uint)registrarRva) == registrarRva)
                    {
                        found.Add((uint)callbackRva);
                    }
                }
            }

            // Both zero callbacks and several different callbacks count as a miss.
            if (found.Count != 1)
            {
                Logger.Log("Resolver", "MISS script " + name + ": " + found.Count + " callback arguments");
                return 0;
            }

            nuint va = GameImage.ToVa(found.Single());
            Logger.Debug("Resolver", "HIT script " + name + ": 0x" + va.ToString("X16"));
            return va;
        }

        public static nuint ByAssertLine(string label, string sourceFileName, uint line)
        {
            // Uses a suffix match, so any leading directory part is accepted, and every matching
            // string contributes functions.
            uint[] pathStrings = GameImage.FindStringRvasEndingWith(sourceFileName);
            if (pathStrings.Length == 0)
            {
                Logger.Log("Resolver", "MISS " + label + ": no source path ending in \"" + sourceFileName + "\"");
                return 0;
            }

            var functions = new List<uint>();
            for (int index = 0; index < pathStrings.Length; index++)
            {
                // Only direct references to the path count here, not pointers to it as in
                // FunctionsUsing.
                List<uint> referencing = GameImage.FunctionsReferencing(pathStrings[index]);
                for (int i = 0; i < referencing.Count; i++)
                {
                    if (!functions.Contains(referencing[i]))
                    {
                        functions.Add(referencing[i]);
                    }
                }
            }

            var matching = new List<uint>();
            for (int index = 0; index < functions.Count; index++)
            {
                // A small line number can also appear as an unrelated constant, so the path filter
                // above narrows the set before this test.
                if (GameImage.FunctionContainsDword(functions[index], line))
                {
                    matching.Add(functions[index]);
                }
            }

            if (matching.Count != 1)
            {
                Logger.Log("Resolver", "MISS " + label + ": " + matching.Count + " of " + functions.Count + " functions in "
                    + sourceFileName + " contain line " + line + " — anchor is not unique");
                return 0;
            }

            nuint va = GameImage.ToVa(matching[0]);
            Logger.Debug("Resolver", "HIT " + label + ": 0x" + va.ToString("X16") + " (" + sourceFileName + ":" + line + ")");
            return va;
        }

        /// <summary>
        /// The anchor string supplies the candidates, and each one must also contain every dword.
        /// With no dwords every candidate passes, so the string alone must have a single user.
        /// </summary>
        public static nuint ByStringAndDwords(string label, string anchorString, params uint[] dwords)
        {
            List<uint> candidates = FunctionsUsing(anchorString);
            if (candidates == null)
            {
                Logger.Log("Resolver", "MISS " + label + ": string not present: \"" + anchorString + "\"");
                return 0;
            }

            var matching = new List<uint>();
            for (int index = 0; index < candidates.Count; index++)
            {
                bool all = true;
                for (int k = 0; k < dwords.Length; k++)
                {
                    if (!GameImage.FunctionContainsDword(candidates[index], dwords[k]))
                    {
                        all = false;
                        break;
                    }
                }
                if (all)
                {
                    matching.Add(candidates[index]);
                }
            }

            if (matching.Count != 1)
            {
                Logger.Log("Resolver", "MISS " + label + ": " + matching.Count + " of " + candidates.Count
                    + " \"" + anchorString + "\" functions contain all " + dwords.Length + " markers — anchor is not unique");
                return 0;
            }

            nuint va = GameImage.ToVa(matching[0]);
            Logger.Debug("Resolver", "HIT " + label + ": 0x" + va.ToString("X16") + " (string + " + dwords.Length + " markers)");
            return va;
        }

        // The direct call right after the single call to ANCHOR_CALLEE.
        public static nuint CallAfter(string label, nuint anchoredFn, nuint anchorCallee)
        {
            // SitesOf logs and returns null for a zero or out-of-image anchor. TryUniqueCallSite
            // then requires the anchor callee to be called exactly once.
            List<GameImage.CallSite> sites = SitesOf(label, anchoredFn);
            int anchorIndex;
            if (sites == null || !TryUniqueCallSite(label, sites, anchorCallee, "neighbour", out anchorIndex))
            {
                return 0;
            }
            // The result is the next entry in the site list. When the anchor call is the last
            // entry, there is no next entry.
            if (anchorIndex + 1 >= sites.Count)
            {
                Logger.Log("Resolver", "MISS " + label + ": the named neighbour is the last call");
                return 0;
            }

            nuint va = GameImage.ToVa(sites[anchorIndex + 1].Target);
            Logger.Debug("Resolver", "HIT " + label + ": 0x" + va.ToString("X16") + " (call after neighbour)");
            return va;
        }

        // The sole call target between the single calls to BEFORE and AFTER.
        public static nuint CallBetween(string label, nuint anchoredFn, nuint before, nuint after)
        {
            // Example: sites targeting X, Y, Y, Z with X before and Z after leave only Y, counted
            // once, so Y is returned. Sites X, Y, W, Z would miss with two targets in between.
            List<GameImage.CallSite> sites = SitesOf(label, anchoredFn);
            if (sites == null)
            {
                return 0;
            }

            int beforeIndex, afterIndex;
            if (!TryUniqueCallSite(label, sites, before, "opening bracket", out beforeIndex)
                || !TryUniqueCallSite(label, sites, after, "closing bracket", out afterIndex))
            {
                return 0;
            }
            // Passing the same callee as both brackets gives equal indexes and ends here as well.
            if (beforeIndex >= afterIndex)
            {
                Logger.Log("Resolver", "MISS " + label + ": brackets are out of order");
                return 0;
            }

            var between = new List<uint>();
            for (int index = beforeIndex + 1; index < afterIndex; index++)
            {
                if (!between.Contains(sites[index].Target))
                {
                    between.Add(sites[index].Target);
                }
            }

            if (between.Count != 1)
            {
                Logger.Log("Resolver", "MISS " + label + ": " + between.Count + " calls between the brackets — not unique");
                return 0;
            }

            nuint va = GameImage.ToVa(between[0]);
            Logger.Debug("Resolver", "HIT " + label + ": 0x" + va.ToString("X16") + " (sole call between brackets)");
            return va;
        }

        private static List<GameImage.CallSite> SitesOf(string label, nuint anchoredFn)
        {
            if (anchoredFn == 0)
            {
                Logger.Log("Resolver", "MISS " + label + ": anchor function unresolved");
                return null;
            }
            uint anchoredRva;
            if (!GameImage.TryToRva(anchoredFn, out anchoredRva))
            {
                Logger.Log("Resolver", "MISS " + label + ": anchor outside the image");
                return null;
            }
            // CallAfter and CallBetween index this list directly, so its order defines which call
            // comes after or between another.
            return GameImage.DirectCallSites(anchoredRva, false);
        }

        /// <summary>
        /// Sets index to the only site that calls callee. With several hits the loop leaves index
        /// at the last one, so it is reset to -1 on failure.
        /// </summary>
        private static bool TryUniqueCallSite(string label, List<GameImage.CallSite> sites, nuint callee, string role, out int index)
        {
            index = -1;
            if (callee == 0)
            {
                Logger.Log("Resolver", "MISS " + label + ": " + role + " unresolved");
                return false;
            }
            uint calleeRva;
            if (!GameImage.TryToRva(callee, out calleeRva))
            {
                Logger.Log("Resolver", "MISS " + label + ": " + role + " outside the image");
                return false;
            }

            var hits = 0;
            for (int i = 0; i < sites.Count; i++)
            {
                if (sites[i].Target == calleeRva)
                {
                    index = i;
                    hits++;
                }
            }
            if (hits != 1)
            {
                Logger.Log("Resolver", "MISS " + label + ": " + role + " is called " + hits + " times — cannot mark a position");
                index = -1;
                return false;
            }
            return true;
        }

        // The direct callee of CALLER that references the named class's vftable.
        public static nuint CalleeReferencing(string label, nuint caller, string mangledClassName)
        {
            if (caller == 0)
            {
                Logger.Log("Resolver", "MISS " + label + ": caller unresolved");
                return 0;
            }
            uint callerRva;
            if (!GameImage.TryToRva(caller, out callerRva))
            {
                Logger.Log("Resolver", "MISS " + label + ": caller 0x" + caller.ToString("X16") + " outside module");
                return 0;
            }

            // A class miss is already logged inside Class, so this returns zero without another
            // line.
            GameClass type = Class(mangledClassName);
            if (type == null)
            {
                return 0;
            }
            uint vftRva;
            if (!GameImage.TryToRva(type.Vftable, out vftRva))
            {
                Logger.Log("Resolver", "MISS " + label + ": vftable outside the image");
                return 0;
            }
            // Any function referencing the vftable counts as a builder, whether it sets the
            // vftable in a constructor or a destructor.
            List<uint> builders = GameImage.FunctionsReferencing(vftRva);

            var builtHere = new List<uint>();
            // Deduplicated because call targets repeat when the same function is called several
            // times.
            foreach (uint callee in GameImage.DirectCallTargets(callerRva))
            {
                if (builders.Contains(callee) && !builtHere.Contains(callee))
                {
                    builtHere.Add(callee);
                }
            }

            if (builtHere.Count != 1)
            {
                Logger.Log("Resolver", "MISS " + label + ": " + builtHere.Count + " callees build " + mangledClassName + " — anchor is not unique");
                return 0;
            }

            nuint va = GameImage.ToVa(builtHere[0]);
            Logger.Debug("Resolver", "HIT " + label + ": 0x" + va.ToString("X16") + " (callee building " + mangledClassName + ")");
            return va;
        }

        // The unique direct callee of CALLER from which TARGET is reached
        // within two direct-call hops.
        public static nuint CalleeReaching(string label, nuint caller, nuint target)
        {
            if (caller == 0 || target == 0)
            {
                Logger.Log("Resolver", "MISS " + label + ": caller or target unresolved");
                return 0;
            }

            uint callerRva;
            uint targetRva;
            if (!GameImage.TryToRva(caller, out callerRva) || !GameImage.TryToRva(target, out targetRva))
            {
                Logger.Log("Resolver", "MISS " + label + ": caller or target outside the image");
                return 0;
            }

            // A candidate qualifies when one of its own direct callees directly calls the target:
            // caller, candidate, deeper, target. Example: the caller calls P and Q, P calls R, and
            // R calls the target, so only P qualifies.
            List<uint> targetCallers = GameImage.FunctionsCalling(targetRva);
            var reaching = new List<uint>();
            foreach (uint candidate in GameImage.DirectCallTargets(callerRva))
            {
                // Skips callees already accepted, since the caller's call targets may repeat.
                if (reaching.Contains(candidate))
                {
                    continue;
                }

                foreach (uint deeper in GameImage.DirectCallTargets(candidate))
                {
                    if (targetCallers.Contains(deeper))
                    {
                        reaching.Add(candidate);
                        break;
                    }
                }
            }

            if (reaching.Count != 1)
            {
                Logger.Log("Resolver", "MISS " + label + ": " + reaching.Count + " callees reach the target — not unique");
                return 0;
            }

            nuint va = GameImage.ToVa(reaching[0]);
            Logger.Debug("Resolver", "HIT " + label + ": 0x" + va.ToString("X16") + " (callee reaching target)");
            return va;
        }

        /// <summary>
        /// Finds the one small callee of caller that tail-jumps to a function containing every
        /// marker dword. Callees of size zero or above maxBytes are skipped. With no markers, any
        /// candidate with a tail-jump target qualifies.
        /// </summary>
        public static nuint CalleeForwardingTo(string label, nuint caller, int maxBytes, params uint[] markerDwords)
        {
            if (caller == 0)
            {
                Logger.Log("Resolver", "MISS " + label + ": caller unresolved");
                return 0;
            }
            uint callerRva;
            if (!GameImage.TryToRva(caller, out callerRva))
            {
                Logger.Log("Resolver", "MISS " + label + ": caller 0x" + caller.ToString("X16") + " outside module");
                return 0;
            }

            var forwarders = new List<uint>();
            foreach (uint candidate in GameImage.DirectCallTargets(callerRva))
            {
                if (forwarders.Contains(candidate))
                {
                    continue;
                }
                int size = GameImage.FunctionSize(candidate);
                if (size == 0 || size > maxBytes)
                {
                    continue;
                }
                // One matching tail-jump target is enough; the break stops the candidate from
                // being added twice.
                foreach (uint chained in GameImage.TailJumpTargets(candidate))
                {
                    bool all = true;
                    for (int k = 0; k < markerDwords.Length; k++)
                    {
                        if (!GameImage.FunctionContainsDword(chained, markerDwords[k]))
                        {
                            all = false;
                            break;
                        }
                    }
                    if (all)
                    {
                        forwarders.Add(candidate);
                        break;
                    }
                }
            }

            if (forwarders.Count != 1)
            {
                Logger.Log("Resolver", "MISS " + label + ": " + forwarders.Count + " callees forward to a function with all " + markerDwords.Length + " markers — anchor is not unique");
                return 0;
            }

            nuint va = GameImage.ToVa(forwarders[0]);
            Logger.Debug("Resolver", "HIT " + label + ": 0x" + va.ToString("X16") + " (forwarder)");
            return va;
        }

        /// <summary>
        /// Picks the one direct callee, of at most maxBytes, whose code contains fieldOffset as a
        /// 32-bit value. The size limit keeps larger functions that use the same offset from
        /// counting. Example: offset 0x48 with maxBytes 32 accepts a 16-byte callee containing 0x48
        /// but not a 400-byte one.
        /// </summary>
        public static nuint AccessorCallee(string label, nuint caller, uint fieldOffset, int maxBytes)
        {
            if (caller == 0)
            {
                Logger.Log("Resolver", "MISS " + label + ": caller unresolved");
                return 0;
            }
            uint callerRva;
            if (!GameImage.TryToRva(caller, out callerRva))
            {
                Logger.Log("Resolver", "MISS " + label + ": caller 0x" + caller.ToString("X16") + " outside module");
                return 0;
            }

            var accessors = new List<uint>();
            foreach (uint callee in GameImage.DirectCallTargets(callerRva))
            {
                int size = GameImage.FunctionSize(callee);
                // The Contains test drops repeat calls to an accessor already counted, so they do
                // not make the result look ambiguous.
                if (size == 0 || size > maxBytes || !GameImage.FunctionContainsDword(callee, fieldOffset) || accessors.Contains(callee))
                {
                    continue;
                }
                accessors.Add(callee);
            }

            if (accessors.Count != 1)
            {
                Logger.Log("Resolver", "MISS " + label + ": " + accessors.Count + " callees are accessors for +0x" + fieldOffset.ToString("X") + " — not unique");
                return 0;
            }

            nuint va = GameImage.ToVa(accessors[0]);
            Logger.Debug("Resolver", "HIT " + label + ": 0x" + va.ToString("X16") + " (accessor for +0x" + fieldOffset.ToString("X") + ")");
            return va;
        }

        // Follows up to four JMP rel32 (0xE9) / JMP rel8 (0xEB) hops from ADDR
        // to the code they land on.
        public static unsafe nuint HookTarget(nuint addr)
        {
            // Example: E9 at 0x1000 with displacement 0x20 leads to 0x1000 + 5 + 0x20 = 0x1025. EB
            // FE jumps back onto itself, and the four-hop cap stops that loop. An address that
            // does not start with a jump is returned unchanged.
            for (int depth = 0; depth < 4 && addr != 0; depth++)
            {
                byte opcode = *(byte*)addr;
                if (opcode == 0xE9)
                {
                    // The 32-bit displacement is signed and counts from the end of the 5-byte
                    // instruction.
                    addr = (nuint)((long)(addr + 5) + *(int*)((nint)addr + 1));
                }
                else if (opcode == 0xEB)
                {
                    // The 8-bit displacement is sign-extended and counts from the end of the
                    // 2-byte instruction.
                    addr = (nuint)((long)(addr + 2) + *(sbyte*)((nint)addr + 1));
                }
                else
                {
                    break;
                }
            }

            return addr;
        }

        /// <summary>
        /// True only when fn contains a direct call to callee. Zero or out-of-image addresses give
        /// false and write no log line.
        /// </summary>
        public static bool Calls(nuint fn, nuint callee)
        {
            if (fn == 0 || callee == 0)
            {
                return false;
            }
            uint fnRva;
            if (!GameImage.TryToRva(fn, out fnRva))
            {
                return false;
            }
            uint calleeRva;
            if (!GameImage.TryToRva(callee, out calleeRva))
            {
                return false;
            }
            return GameImage.DirectCallTargets(fnRva).Contains(calleeRva);
        }

        /// <summary>
        /// Intersects the user lists of the strings in order, copying the first so the cached lists
        /// never change. Example: strings a and b, used by {F1,F2} and {F2,F3}, leave {F2}. It logs
        /// and returns null for no strings, a missing string or an empty result, so callers only
        /// need to check for null and uniqueness.
        /// </summary>
        private static List<uint> FunctionsReferencingAll(string label, string[] strings)
        {
            if (strings.Length == 0)
            {
                Logger.Log("Resolver", "MISS " + label + ": no anchor strings given");
                return null;
            }

            List<uint> candidates = null;
            foreach (string text in strings)
            {
                List<uint> referencing = FunctionsUsing(text);
                if (referencing == null)
                {
                    Logger.Log("Resolver", "MISS " + label + ": string not present: \"" + text + "\"");
                    return null;
                }

                if (candidates == null)
                {
                    candidates = new List<uint>(referencing);
                }
                else
                {
                    candidates.RemoveAll(fn => !referencing.Contains(fn));
                }

                // Stops at the first string that empties the set, without looking up the remaining
                // strings.
                if (candidates.Count == 0)
                {
                    Logger.Log("Resolver", "MISS " + label + ": no function references all " + strings.Length + " strings");
                    return null;
                }
            }

            return candidates;
        }

        /// <summary>
        /// Returns the functions that reference any copy of text, either directly or through a
        /// 64-bit slot holding the string's VA that a function references. Found lists are cached.
        /// A string absent from the image returns null and is not cached, so it is searched again
        /// on the next call.
        /// </summary>
        internal static List<uint> FunctionsUsing(string text)
        {
            List<uint> cached;
            if (_stringUsers.TryGetValue(text, out cached))
            {
                return cached;
            }

            uint[] stringRvas = GameImage.FindStringRvas(text);
            if (stringRvas.Length == 0)
            {
                return null;
            }

            // Keeps functions in first-seen order with duplicates dropped.
            var users = new List<uint>();
            foreach (uint stringRva in stringRvas)
            {
                foreach (uint fn in GameImage.FunctionsReferencing(stringRva))
                {
                    if (!users.Contains(fn))
                    {
                        users.Add(fn);
                    }
                }

                // Functions may also reach the string through a stored
                // pointer holding its absolute address.
                foreach (uint candidate in GameImage.FindU64(GameImage.ToVa(stringRva)))
                {
                    foreach (uint fn in GameImage.FunctionsReferencing(candidate))
                    {
                        if (!users.Contains(fn))
                        {
                            users.Add(fn);
                        }
                    }
                }
            }

            // The cached list is the same instance that callers receive.
            _stringUsers[text] = users;
            return users;
        }

        // The other function using the anchor string whose address is closest
        // to the sibling's.
        public static nuint NearestReferencer(string label, string anchorString, nuint siblingAnchor)
        {
            if (siblingAnchor == 0)
            {
                Logger.Log("Resolver", "MISS " + label + ": sibling anchor unresolved");
                return 0;
            }
            uint siblingRva;
            if (!GameImage.TryToRva(siblingAnchor, out siblingRva))
            {
                Logger.Log("Resolver", "MISS " + label + ": sibling outside module");
                return 0;
            }

            // A string missing from the image and a string used only by the sibling end in the
            // same miss below.
            List<uint> users = FunctionsUsing(anchorString);
            var others = new List<uint>();
            if (users != null)
            {
                foreach (uint u in users)
                {
                    if (u != siblingRva)
                    {
                        others.Add(u);
                    }
                }
            }
            if (others.Count == 0)
            {
                Logger.Log("Resolver", "MISS " + label + ": no other function references \"" + anchorString + "\"");
                return 0;
            }

            // Example: sibling 0x5000 with others at 0x4F00 and 0x5200 gives distances 0x100 and
            // 0x200, so 0x4F00 wins. The strict comparison keeps the earlier entry on a tie.
            uint nearest = others[0];
            long nearestDist = Math.Abs((long)nearest - siblingRva);
            for (int i = 1; i < others.Count; i++)
            {
                long dist = Math.Abs((long)others[i] - siblingRva);
                if (dist < nearestDist)
                {
                    nearest = others[i];
                    nearestDist = dist;
                }
            }

            nuint va = GameImage.ToVa(nearest);
            Logger.Debug("Resolver", "HIT " + label + ": 0x" + va.ToString("X16") + " (nearest referencer, +0x" + nearestDist.ToString("X") + ")");
            return va;
        }

        // The nth direct call target inside the anchored function.
        public static nuint CallTarget(string label, nuint anchoredFn, int index)
        {
            if (anchoredFn == 0)
            {
                Logger.Log("Resolver", "MISS " + label + ": anchor function unresolved");
                return 0;
            }
            uint anchoredRva;
            if (!GameImage.TryToRva(anchoredFn, out anchoredRva))
            {
                Logger.Log("Resolver", "MISS " + label + ": anchor 0x" + anchoredFn.ToString("X16") + " outside module");
                return 0;
            }

            // The index counts entries of DirectCallTargets in list order, repeats included.
            // Negative or too-large indexes miss.
            List<uint> callees = GameImage.DirectCallTargets(anchoredRva);
            if (index < 0 || index >= callees.Count)
            {
                Logger.Log("Resolver", "MISS " + label + ": call index " + index + " of " + callees.Count);
                return 0;
            }

            nuint va = GameImage.ToVa(callees[index]);
            Logger.Debug("Resolver", "HIT " + label + ": 0x" + va.ToString("X16") + " (call #" + index + ")");
            return va;
        }

        // The raw-input reader: the unique function containing all of the
        // input block offsets (+0x808..+0x82c) plus +0x920 and +0x990.
        public static nuint InputProcessor(string label)
        {
            // All thirteen constants must be found together in one function; a zero RVA is treated
            // as a miss.
            uint rva = GameImage.FindUniqueFunctionWithDwords(new uint[]
            {
                0x808, 0x80C, 0x810, 0x814, 0x818, 0x81C, 0x820, 0x824,
                0x826, 0x828, 0x82C, 0x920, 0x990
            });
            if (rva == 0)
            {
                Logger.Log("Resolver", "MISS " + label + ": input processor not uniquely resolved");
                return 0;
            }

            nuint va = GameImage.ToVa(rva);
            Logger.Debug("Resolver", "HIT " + label + ": 0x" + va.ToString("X16") + " (structural: raw-input block +0x808..+0x82c/+0x920/+0x990)");
            return va;
        }

        private static string Fmt(nuint a)
        {
            return a != 0 ? "0x" + a.ToString("X16") : "<none>";
        }
    }
}
