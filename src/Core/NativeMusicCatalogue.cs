/*
 * Decides whether a sound may be selected by reading game memory: a database of named tables and a
 * game object that holds bit arrays. Available finds rows for the sound in the bgm_setting_list
 * table and accepts the first one whose unlock flag and DLC id pass bit tests on the game object.
 * Rows finds a table by descending a binary tree keyed by table name. FlagId binary-searches the
 * Flag_List table for a flag name, and Bit tests one bit. All reads go through NativeMenuMemory,
 * and failed reads in Available end it with false.
 */
using System;

namespace EVROTEC.Accessibility.Core;

internal sealed class NativeMusicCatalogue
{
    /// <summary>
    /// Addresses of the globals holding the database and game pointers, plus the expected first
    /// word of the game object, which serves as a type check.
    /// </summary>
    private nuint _databaseSlot, _gameSlot, _gameType;
    private readonly NativeMenuMemory _memory;

    public NativeMusicCatalogue(nuint databaseSlot, nuint gameSlot, nuint gameType)
    {
        _databaseSlot = databaseSlot; _gameSlot = gameSlot; _gameType = gameType;
        _memory = new NativeMenuMemory("NativeMusicCatalogue", false);
    }

    /// <summary>
    /// Returns null instead of throwing when either global or the CGameData class is not found, so
    /// callers must handle a missing catalogue.
    /// </summary>
    internal static NativeMusicCatalogue Create(NativeMusicAnchors.Menu music)
    {
        var database=Resolver.GlobalLoadedBy("music.catalogueDatabase",music.BuildCalls[4]);
        var game=Resolver.GlobalLoadedBy("music.catalogueGame",music.BuildCalls[1]);
        var gameType=Resolver.Class(Resolver.Global("CGameData"));
        if (database==0||game==0||gameType==null) return null;
        return new NativeMusicCatalogue(database,game,gameType.Vftable);
    }

    internal bool Available(int sound)
    {
        using var snapshot=_memory.BeginReadScope();
        if (sound<0) return false;
        // The game object's first word must equal the stored type value; on a mismatch, lookup
        // continues only if Fail returns true.
        if (!_memory.Pointer((nint)_databaseSlot,0,out nint database,"catalogue.database")||
            !_memory.Pointer((nint)_gameSlot,0,out nint game,"catalogue.game") ||
            !_memory.Read(game,0,out nuint gameType,"catalogue.gameType") ||
            (gameType!=_gameType && !_memory.Fail("catalogue.gameTypeMismatch")) ||
            !Rows(database,"bgm_setting_list",out nint rows,out int count)) return false;
        // Rows is an array of 8-byte pointers. Several rows may carry the same sound, and a row
        // that fails the unlock test is skipped so a later one can still match.
        for (int index=0;index<count;index++)
        {
            if (!_memory.Pointer(rows,index*8,out nint row,"catalogue.row") ||
                !_memory.Read<int>(row,0x20,out int rowSound,"catalogue.sound"))
                return false;
            if (rowSound!=sound) continue;
            if (!_memory.Read<IntPtr>(row,0x18,out nint unlock,"catalogue.unlockName") ||
                !_memory.Read<int>(row,0x28,out int dlc,"catalogue.dlc"))
                return false;
            // A row with an unlock name is skipped when the flag is unknown, lies outside 0 to
            // 0x7560, or has its bit clear in the array at offset 8.
            if (unlock!=IntPtr.Zero)
            {
                var name=_memory.CString(unlock,256);
                if (name==null) return _memory.Fail("catalogue.unlockString");
                if (FlagId(database,name,out int flag) is false ||
                    flag<0 || flag>=0x7560 || !Bit(game,8,flag,"catalogue.unlock")) continue;
            }
            // A negative DLC id needs no ownership; otherwise that id's bit must be set in the
            // array at 0xA8.
            if (dlc<0 || Bit(game,0xA8,dlc,"catalogue.ownedDlc")) return true;
        }
        // Reached when no matching row passes, including when the table is empty or has no row for
        // the sound.
        return _memory.Fail("catalogue.unavailableSound."+sound);
    }

    /// <summary>
    /// Each uint word holds 32 ids. For id 37, the word is read at byte (37&gt;&gt;5)*4 = 4, and
    /// bit 37&amp;31 = 5 is tested.
    /// </summary>
    private bool Bit(nint game,int offset,int id,string reason)
    {
        return _memory.Pointer(game,offset,out nint bits,reason+".bits")&&
               _memory.Read(bits,(id>>5)*4,out uint word,reason+".word")&&
               (word&(1u<<(id&31)))!=0;
    }

    /// <summary>
    /// Binary search in ordinal order, which finds names only if the table rows are sorted that
    /// way. On a match, the id is read at offset 8 of the row; otherwise id stays -1 unless the
    /// define fallback applies.
    /// </summary>
    private bool FlagId(nint database,string name,out int id)
    {
        id=-1;
        if(!Rows(database,"Flag_List",out nint rows,out int count))return false;
        int left=0,right=count;
        while(left<right)
        {
            int middle=left+(right-left)/2;
            if(!_memory.Pointer(rows,middle*8,out nint row,"catalogue.flagRow")||
               !_memory.Pointer(row,0,out nint nameAddress,"catalogue.flagName"))return false;
            string value=_memory.CString(nameAddress,256);
            if(value==null)return _memory.Fail("catalogue.flagString");
            int comparison=string.CompareOrdinal(name,value);
            if(comparison==0)return _memory.Read<int>(row,8,out id,"catalogue.flagId");
            if(comparison<0)right=middle;
            else left=middle+1;
        }
        // A name absent from the table but written as define followed by digits yields those
        // digits as the id; for example, define12 gives 12.
        if(name.StartsWith("define",StringComparison.Ordinal)&&int.TryParse(name.AsSpan(6),out id))
            return true;
        return _memory.Fail("catalogue.missingFlag."+name);
    }

    private bool Rows(nint database,string table,out nint rows,out int count)
    {
        rows=IntPtr.Zero;count=0;
        // The head node sits at database+0x128, and its pointer at +8 is the root where the
        // descent starts.
        if(!_memory.Pointer(database,0x128,out nint nodes,"catalogue.head")||
           !_memory.Pointer(nodes,8,out nint node,"catalogue.root"))return false;
        // The descent is capped at 64 levels. A nonzero byte at 0x19 marks a nil node, meaning no
        // table has that name.
        for(int depth=0;depth<64;depth++)
        {
            if(!_memory.Read<byte>(node,0x19,out byte nil,"catalogue.nil"))return false;
            if(nil!=0)return _memory.Fail("catalogue.missingTable."+table);
            var key=_memory.StdString(node+0x20);
            if(key==null)return _memory.Fail("catalogue.tableName");
            int comparison=string.CompareOrdinal(table,key);
            if(comparison==0)
                return _memory.Vector(node+0x40,0x18,8,0x7560,out rows,out count,"catalogue.rows");
            // Names ordinally smaller than the key go to the child at offset 0, and larger ones to
            // the child at 0x10.
            if(!_memory.Pointer(node,comparison<0?0:0x10,out node,"catalogue.branch"))return false;
        }
        return _memory.Fail("catalogue.depth");
    }
}
