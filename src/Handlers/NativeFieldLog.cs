/*
 * Hooks the field information panel's dispatch function to announce each log row the game adds.
 * The function is located as the unique caller of one found through two strings. Before calling
 * the original, Dispatch checks the panel's vtable and records the row count and the queued head
 * entry's kind, plus the before and after levels for kind 5. Afterwards, if exactly one row was
 * added, ReadRow turns the newest cell into text and posts it. Dispose disables the hook that
 * Install created.
 */
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class NativeFieldLog : IDisposable
{
    private readonly NativeMenuMemory _memory = new("FieldLog");
    private IHook<DispatchDelegate> _dispatch;
    private nuint _vtable;

    internal static nuint DispatchFunction() => Resolver.UniqueCaller("fieldLog.dispatch", Resolver.ByStrings("fieldLog.experience", ["ui_fieldlog_expyen", "textPt"]));

    public bool Install(IReloadedHooks hooks)
    {
        var panel = Resolver.Class(Resolver.Ui("UIFieldInformation"));
        var target = DispatchFunction();
        if (panel == null || target == 0) return false;
        // The class vtable is kept so Dispatch only acts on panels whose first word matches it.
        _vtable = panel.Vftable;
        _dispatch = hooks.CreateHook<DispatchDelegate>(Dispatch, (long)Resolver.HookTarget(target));
        _dispatch.Activate();
        _dispatch.Enable();
        return true;
    }

    private byte Dispatch(nint panel)
    {
        var before = false; int beforeCount = 0, kind = -1, beforeLevel = 0, afterLevel = 0;
        try
        {
            _memory.BeginCapture();
            nint entry = 0;
            // The snapshot has to be taken before the original runs, because the after-state is
            // compared against it. Any failed read leaves before false, so the hook then only
            // passes through.
            before = _memory.Read<nuint>(panel,0,out var actualVftable,"log.vtable") && actualVftable==_vtable && _memory.Vector(panel, 0xD8, 8, 9, out var rows, out beforeCount, "log.beforeRows") && _memory.Read<ulong>(panel,0x120,out var queued,"log.queueCount") && queued!=0 && _memory.Pointer(panel,0x118,out var queue,"log.queueHead")&& _memory.Pointer(queue,0,out entry,"log.queueEntry")&& _memory.Read<int>(entry,0x18,out kind,"log.rowKind");
            if (before && kind == 5)
            {
                before=_memory.Read<int>(entry,0x30,out beforeLevel,"log.beforeLevel")&&_memory.Read<int>(entry,0x34,out afterLevel,"log.afterLevel");
            }
        }
        catch (Exception x) { _memory.Fail("log.before: "+x.Message); }
        // The original runs regardless of whether the snapshot succeeded or threw.
        var result = _dispatch.OriginalFunction(panel);
        if (!before) return result;
        try
        {
            // Only growth of exactly one row is announced; going from 4 rows to 5 reads the
            // pointer at index 4, offset 0x20.
            if(_memory.Vector(panel,0xD8,8,9,out var rows,out var count,"log.afterRows") && count==beforeCount+1 && _memory.Pointer(rows,(count-1)*8,out var cell,"log.newCell"))
                NativeAnnouncements.Post(ReadRow(_memory, cell, kind, beforeLevel, afterLevel));
        }
        catch (Exception x) { _memory.Fail("log.after: " + x.Message); }
        return result;
    }

    internal static string ReadRow(NativeMenuMemory memory,nint cell,int kind,int beforeLevel,int afterLevel)
    {
        // A cell that is not populated, or whose mask or layout cannot be read, yields an empty
        // string.
        if(!memory.Read<byte>(cell,0x8D,out var visible,"log.populated") || visible==0 ||
           !memory.Read<uint>(cell,0xB8,out var mask,"log.fields") ||
           !memory.Pointer(cell,0x40,out var layout,"log.layout"))return"";
        var parts=new List<string>();
        string Text(string n) { var t=NativeMenuText.Read(memory,layout,n); return t=="DummyText"?"":t; }
        // Add appends the listed node texts only when its bit is set in the field mask, and maps
        // "DummyText" to empty.
        void Add(uint bit,params string[] nodes){ if((mask&bit)==0)return; foreach(var n in nodes)parts.Add(Text(n)); }
        Add(0x1,"textLog");Add(0x2,"textName");
        // When bit 0x4 is set, both percent texts must be present; otherwise the whole row is
        // dropped.
        if((mask&0x4)!=0){var b=Text("textPerNumBefore");var a=Text("textPerNumAfter");if(b.Length==0||a.Length==0){memory.Fail("log.percentNotPopulated");return"";}parts.Add(ModText.Format("ValueChange",b,a));}
        Add(0x8,"textPt");Add(0x10,"textYen");Add(0x20,"textMultiNum");
        // For kind 5 rows with bit 0x40, the levels captured from the queue entry replace the
        // layout's level texts. For example, 12 and 14 are formatted through "ValueChange", while
        // equal levels give just the number.
        if((mask&0x40)!=0&&kind==5)
        {
            // A level of zero or below, or a drop in level, rejects the row.
            if(beforeLevel<=0||afterLevel<beforeLevel)
            {
                memory.Fail("log.levelBounds");
                return"";
            }
            var text=beforeLevel==afterLevel?afterLevel.ToString():ModText.Format("ValueChange",beforeLevel,afterLevel);
            parts.Add(MenuText.Common(128)+" "+text);
        }
        else
        {
            Add(0x80,"textLvBefore","textLvNumBefore");
            Add(0x40,"textLvAfter","textLvNumAfter");
        }
        Add(0x100,"textQue00","textQue01");Add(0x200,"textDigitterNum");Add(0x400,"textMax");
        return MenuText.Join([.. parts]);
    }

    /// <summary>
    /// The null check covers the case where Install returned before creating the hook.
    /// </summary>
    public void Dispose() => _dispatch?.Disable();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate byte DispatchDelegate(nint panel);
}
