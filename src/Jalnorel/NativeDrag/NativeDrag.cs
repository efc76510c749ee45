/*
 * Turns one library PNG into a shell data object and hands it to the Windows drag loop as a
 * copy-only file drag, with a self-test that builds the same object and reads back its file list.
 * Both entry points run the path through CheckPath first, require an STA thread, and pair
 * OleInitialize with OleUninitialize around the COM work. ShellThumbnail is the UI trigger: it
 * arms on a left press, calls ShellFileDrag.Drag once the pointer leaves the drag rectangle, and
 * passes on a DragResult that folds the returned HRESULT and effect into one accepted flag.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace Jalnorel.NativeDrag {
public sealed class DragResult : EventArgs {
    const int DragDropSucceeded=0x40100;
    const uint DropEffectCopy=1;
    public string FilePath {get;private set;}
    public int HResult {get;private set;}
    public uint Effect {get;private set;}
    public string Error {get;private set;}
    /// <summary>
    /// True only when the drag loop returned the success code and the target set the copy bit; a
    /// cancelled drop, or a failure caught in Drag with effect 0, reads false.
    /// </summary>
    public bool ReceiverAccepted {get {return HResult==DragDropSucceeded && (Effect & DropEffectCopy)!=0;}}
    internal DragResult(string path,int result,uint effect,string error){FilePath=path;HResult=result;Effect=effect;Error=error;}
}

[ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IShellItem {
    [PreserveSig] int BindToHandler(IntPtr context,ref Guid handler,ref Guid iid,out IDataObject data);
}

public static class ShellFileDrag {
    const uint DropEffectCopy=1;
    [DllImport("ole32.dll")] static extern int OleInitialize(IntPtr reserved);
    [DllImport("ole32.dll", PreserveSig=true)] static extern void OleUninitialize();
    [DllImport("ole32.dll", PreserveSig=true)] static extern void ReleaseStgMedium(ref STGMEDIUM medium);
    [DllImport("shell32.dll", CharSet=CharSet.Unicode)]
    static extern int SHCreateItemFromParsingName(string path,IntPtr context,ref Guid iid,[MarshalAs(UnmanagedType.Interface)] out IShellItem item);
    [DllImport("shell32.dll", PreserveSig=true)]
    static extern int SHDoDragDrop(IntPtr owner,[MarshalAs(UnmanagedType.Interface)] IDataObject data,IntPtr source,uint allowedEffects,out uint effect);
    [DllImport("shell32.dll", CharSet=CharSet.Unicode)] static extern uint DragQueryFile(IntPtr drop,uint index,StringBuilder path,uint size);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern uint RegisterClipboardFormat(string name);

    /// <summary>
    /// GetFullPath resolves relative parts and .. segments before the prefix test; folder,
    /// extension and existence are then checked in that order, and the normalised path is what
    /// callers pass on and compare against.
    /// </summary>
    static string CheckPath(string path,string root) {
        if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("Library folder is missing.");
        string full=Path.GetFullPath(path);
        string r=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
        // Each prefix ends in a backslash, so a file directly in the root or in a sibling such as
        // Textures2 is refused; case is ignored.
        bool safe=full.StartsWith(r+@"\Textures\",StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(r+@"\PNG_Assets\",StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(r+@"\Layouts\",StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(r+@"\01_PNG_Assets\",StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(r+@"\03_Plazas_and_Layouts\",StringComparison.OrdinalIgnoreCase);
        if (!safe) throw new ArgumentException("Choose a PNG from the main library folders.");
        if (!string.Equals(Path.GetExtension(full),".png",StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Only original PNG files can be dragged.");
        if (!File.Exists(full)) throw new FileNotFoundException("The original PNG is missing.",full);
        return full;
    }
/// <summary>
/// Asks the shell for an item for the path, then has that item bind a data object; the GUIDs go in
/// as the requested item interface, the bind handler and the returned interface. The item is
/// released whether or not binding works, while the data object is left for the caller to release.
/// </summary>
private static IDataObject CreateData(string path) {
        Guid shellItemIid=typeof(IShellItem).GUID;
        Guid dataObjectIid=typeof(IDataObject).GUID;
        Guid dataObjectHandler=new Guid("B8C0BD9F-ED24-455C-83E6-D5390C4FE8C4");
        IShellItem item=null;
        try {
      Marshal.ThrowExceptionForHR(SHCreateItemFromParsingName(path,IntPtr.Zero,ref shellItemIid,out item));
      IDataObject data;
            Marshal.ThrowExceptionForHR(item.BindToHandler(IntPtr.Zero,ref dataObjectHandler,ref dataObjectIid,out data));
            return data;
        } finally {
            if (item!=null) Marshal.ReleaseComObject(item);
        }
    }
    /// <summary>
    /// Requests content of the whole item (lindex -1) as an HGLOBAL; only the clipboard format id
    /// varies.
    /// </summary>
    static FORMATETC FileFormat(short id) {
        return new FORMATETC{cfFormat=id,dwAspect=DVASPECT.DVASPECT_CONTENT,lindex=-1,tymed=TYMED.TYMED_HGLOBAL};
    }
    /// <summary>
    /// Repeats Drag's path check and data-object creation without a drag loop and throws unless
    /// format 15, which the result text calls CF_HDROP, lists exactly this one file.
    /// </summary>
    public static string Validate(string path,string root) {
    string full=CheckPath(path,root);
        if (Thread.CurrentThread.GetApartmentState()!=ApartmentState.STA) throw new InvalidOperationException("The drag browser must run in STA mode.");
        Marshal.ThrowExceptionForHR(OleInitialize(IntPtr.Zero));
IDataObject data=null;
        try {
            data=CreateData(full);
            FORMATETC file=FileFormat(15);
            Marshal.ThrowExceptionForHR(data.QueryGetData(ref file));
            STGMEDIUM medium;
            data.GetData(ref file,out medium);
            try {
                // Index uint.MaxValue makes DragQueryFile return the file count instead of a name.
                uint files=DragQueryFile(medium.unionmember,uint.MaxValue,null,0);
                if (files!=1) throw new InvalidOperationException("Expected one original PNG.");
                uint name=DragQueryFile(medium.unionmember,0,null,0);
                // With a null buffer, index 0 returns the name length without the terminator,
                // hence the extra character.
                StringBuilder receivedPath=new StringBuilder((int)name+1);
                DragQueryFile(medium.unionmember,0,receivedPath,(uint)receivedPath.Capacity);
                // Compared with the normalised path from CheckPath, ignoring case.
                if (!string.Equals(full,receivedPath.ToString(),StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The native file drag points to the wrong file.");
            } finally {
                // The medium from GetData is released even when the count or path check throws.
                ReleaseStgMedium(ref medium);
            }
            uint shellFormat=RegisterClipboardFormat("Shell IDList Array");
            FORMATETC list=FileFormat((short)shellFormat);
            // Zero is S_OK; any other return is reported as false, not thrown.
            bool includeList=data.QueryGetData(ref list)==0;
            return "Native Shell CF_HDROP verified; one original PNG; Shell IDList="+includeList;
        } finally {
            if (data!=null) Marshal.ReleaseComObject(data);
            // Reached only after OleInitialize succeeded, because its failure throws before the
            // try.
            OleUninitialize();
        }
    }
    /// <summary>
    /// Unlike Validate, failures such as a bad path or a non-STA thread are caught and returned as
    /// a DragResult carrying the exception's HResult and message instead of being thrown.
    /// </summary>
    internal static DragResult Drag(IntPtr owner,string path,string root) {
        // -1 marks OLE as not initialised, so the finally block uninitialises only after
        // OleInitialize returned a non-negative code.
        int ole=-1;
        IDataObject data=null;
        try {
        string full=CheckPath(path,root);
            if (Thread.CurrentThread.GetApartmentState()!=ApartmentState.STA) throw new InvalidOperationException("Restart the browser with OPEN_DRAG_BROWSER.cmd.");
            ole=OleInitialize(IntPtr.Zero);
            Marshal.ThrowExceptionForHR(ole);
            data=CreateData(full);
            uint effect;
// Blocks until the drop or cancel; only the copy effect is allowed, and a negative result also
// gets its message attached.
int result=SHDoDragDrop(owner,data,IntPtr.Zero,DropEffectCopy,out effect);
            // Never move or delete the original asset; only a copy is offered.
            return new DragResult(full,result,effect,result<0 ? Marshal.GetExceptionForHR(result).Message : null);
        } catch(Exception ex) {
            // Reports the caller's path, not the normalised one, since CheckPath may be what
            // failed; effect 0 keeps ReceiverAccepted false.
            return new DragResult(path,ex.HResult,0,ex.Message);
        } finally {
            if (data!=null) Marshal.ReleaseComObject(data);
            if (ole>=0) OleUninitialize();
        }
    }
}

// Starts a native file drag once the pointer, with the left button held,
// leaves the system drag threshold. A normal click cannot create a drag by itself.
public sealed class ShellThumbnail : PictureBox {
    /// <summary>
    /// origin is the press point, armed means a left press not yet released or used, and dragging
    /// stops moves that arrive while Drag runs from starting a second drag.
    /// </summary>
    Point origin;
    bool armed;
    bool dragging;
public string FilePath{get;set;}
    public string LibraryRoot{get;set;}
    public Func<bool> CanBeginDrag;
    public event EventHandler DragStarting;
    public event EventHandler<DragResult> DragFinished;
    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        // Drag starts with the primary button, exactly like desktop file explorers.
        armed=e.Button==MouseButtons.Left;
        origin=e.Location;
    }
    protected override void OnMouseUp(MouseEventArgs e) { armed=false; base.OnMouseUp(e); }
    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        // Moves without the left button down, or after the press was used, do nothing.
        if (dragging || !armed || e.Button != MouseButtons.Left) return;
        Size drag=SystemInformation.DragSize;
        // The rectangle is centred on the press point: with a 4x4 drag size and a press at (10,10)
        // it spans 8 through 11, so a move to (12,10) starts the drag and (11,10) does not.
        if (new Rectangle(origin.X - drag.Width/2,origin.Y - drag.Height/2,drag.Width,drag.Height).Contains(e.Location)) return;
        armed=false;
        dragging=true;
        // Releases the capture the press gave this control before the shell drag loop takes the
        // pointer.
        Capture=false;
        try {
            // Returning here still runs the finally; armed is already false, so a refused drag
            // needs a new press before another try.
            if (CanBeginDrag!=null && !CanBeginDrag()) return;
            EventHandler begin=DragStarting;
            if (begin!=null) begin(this,EventArgs.Empty);
            DragResult result=ShellFileDrag.Drag(Handle,FilePath,LibraryRoot);
            EventHandler<DragResult> finish=DragFinished;
            if (finish!=null) finish(this,result);
        } finally {
            dragging=false;
        }
    }
}}
