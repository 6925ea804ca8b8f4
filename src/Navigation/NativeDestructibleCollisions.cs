/*
 * Collects the addresses of collision wrappers that destructible characters have registered with
 * one navigation container. Capture keeps only characters from FieldDestructibles.Read whose
 * container and navigation mode match. It gathers each character's direct wrappers by collision
 * state into its own candidate set, then walks the character's auxiliary tree. The local functions
 * Add and Walk share that set, the tree head and the visited set. A character's candidates join
 * the result only when every read succeeds.
 */
using System;
using System.Collections.Generic;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Navigation
{
	internal static class NativeDestructibleCollisions
	{
		private static readonly NativeMenuMemory Memory = new NativeMenuMemory("NavDestructibles", false);

		/// <summary>
		/// Returns an empty set when either argument is zero. A character that fails any check adds
		/// nothing, because its candidates are merged only after the walk completes.
		/// </summary>
		internal static HashSet<nuint> Capture(nuint field, nint container)
		{
			var owned = new HashSet<nuint>();
			if ((nint)field == IntPtr.Zero || container == IntPtr.Zero) { return owned; }
			List<FieldDestructibles.Destructible> deduced = new List<FieldDestructibles.Destructible>();
			FieldDestructibles.Read(field, deduced, false);
			HashSet<nuint> candidate = null;
			nint head = IntPtr.Zero;
			HashSet<nint> visited = null;
			foreach (var destructible in deduced)
			{
				nint character = (nint)destructible.Character;
				bool fail;
				// Only characters whose +1304 container is exactly this container and whose +1320
				// mode is 1 go further.
				if (!Memory.Read(character, 1304, out nint live, "character.container") || live != container) { continue; }
				if (!Memory.Read(character, 1320, out int navMode, "character.navMode") || navMode != 1) { continue; }
				if (!Memory.Read(character, 820, out int state, "character.collisionState")) { continue; }
				candidate = new HashSet<nuint>();
				// State 1 holds one wrapper at +832 and state 2 a counted array. States 0 and 3 to
				// 5 add no direct wrapper but still need the tree walk below; any other state is
				// rejected.
				if (state == 1)
				{
					if (!Memory.Pointer(character, 832, out nint wrapper, "character.single") || !Add(wrapper)) { continue; }
				}
				else if (state == 2)
				{
					if (!Memory.Pointer(character, 776, out nint collection, "character.collection") || !Memory.Read(collection, 112, out int count, "collection.count")) { continue; }
					// The count is bounded before the storage span is sized, e.g. 3 entries on
					// 64-bit need 24 readable bytes.
					if (count < 0 || count > 4096) { fail = true; } else { fail = false; }
					if (fail) { Memory.Fail("collection.bounds"); continue; }
					if (count == 0) { /* no current direct collision component references remain */ }
					else
					{
						if (!Memory.Pointer(collection, 104, out nint storage, "collection.entries")) { continue; }
						if (!SafeMemory.IsReadable(storage, checked(count * IntPtr.Size))) { Memory.Fail("collection.storage"); continue; }
						bool batch_valid = true;
						for (int i = 0; i < count && batch_valid; i++)
						{ if (!Memory.Pointer(storage, i * IntPtr.Size, out nint entry, "collection.wrapper") || !Add(entry)) { batch_valid = false; } }
						if (batch_valid) { /* every wrapper is owned by this exact staged container */ } else { continue; }
					}
				}
				else { if (state < 0 || state > 5) { fail = true; } else { fail = false; } if (fail) { Memory.Fail("character.stateBounds"); continue; } }
				// The head must carry byte 1 at +25, and its +8 link is the root.
				if (!Memory.Pointer(character, 1408, out head, "auxiliary.head") || !Memory.Read(head, 25, out byte head_sentinel, "auxiliary.sentinel") || !Memory.Pointer(head, 8, out nint root, "auxiliary.root"))
				{ continue; }
				else if (head_sentinel != 1) { Memory.Fail("auxiliary.sentinelValue"); }
				else
				{
					visited = new HashSet<nint>();
					if (!Walk(root, 0)) { continue; }
					else { owned.UnionWith(candidate); }
				}
			}
			return owned;

			bool Add(nint wrapper)
			{
				if (!Memory.Pointer(wrapper, 8, out nint body, "wrapper.body") || !Memory.Read(body, 264, out nint owner, "body.wrapper"))
				{ return false; }
				// A wrapper counts only if its body at +8 points back to it at +264.
				if (owner != wrapper) { return Memory.Fail("body.ownerMismatch"); }
				candidate.Add((nuint)wrapper);
				return true;
			}

			bool Walk(nint node, int depth)
			{
				if (node == head) { return true; }
				// Reaching the head ends a branch, while depth 64, 4096 visited nodes or a
				// repeated node stops the whole walk.
				if (depth >= 64 || visited.Count >= 4096 || !visited.Add(node)) { return Memory.Fail("auxiliary.boundsOrCycle"); }
				if (!Memory.Read(node, 25, out byte sentinel, "auxiliary.nil") || !Memory.Pointer(node, 0, out nint left, "auxiliary.left") ||
					!Memory.Pointer(node, 16, out nint right, "auxiliary.right") ||
					!Memory.Pointer(node, 32, out nint wrapper, "auxiliary.wrapper")) { return false; }
				if (sentinel != 0) { return Memory.Fail("auxiliary.unexpectedSentinel"); }
				return Add(wrapper) && Walk(left, depth + 1) && Walk(right, depth + 1);
			}
		}
	}
}
