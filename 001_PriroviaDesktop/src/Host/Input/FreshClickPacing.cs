/*
 * Works out how long to hold back a click so that it does not join the previous left press in an
 * OS double-click. RecordLeftPress stores the press time and cursor position under a lock. DelayMs
 * compares the elapsed time with the double-click time plus a margin, and the cursor movement with
 * the double-click area. Wait sleeps in short polls until that delay passes and gives up when the
 * supplied predicate turns false. The clock, metrics, cursor and delay are injectable.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
namespace Prirovia.Desktop.Host.Input;
/// <summary>Times a click only after prior software input and the OS multi-click threshold.</summary>
public sealed class FreshClickPacing {
    public const int MaxDelayMs=900, MarginMs=15, PollMs=20;
    [DllImport("user32.dll")] static extern uint GetDoubleClickTime();
    /// <summary>
    /// The two GetSystemMetrics results become the width and height of the double-click area in
    /// SystemMetrics.
    /// </summary>
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out NativePoint point);
    private readonly Func<double> now;
    private readonly Func<DoubleClick> metrics;
    private readonly Func<Point?> cursor;
    private readonly Func<int, Task> delay;
    private readonly object gate=new();
    private (double At, Point? Cursor)? last;
    public FreshClickPacing(Func<double>?now=null,Func<DoubleClick>?metrics=null,Func<Point?>?cursor=null,Func<int,Task>?delay=null) {
        // By default the clock is Environment.TickCount64, which counts milliseconds, so every
        // timing value here is in milliseconds.
        this.now=now??(()=>Environment.TickCount64); this.metrics=metrics??SystemMetrics;
        this.cursor=cursor??CursorPosition; this.delay=delay??Task.Delay;
    }
    /// <summary>
    /// If the cursor cannot be read, a null point is stored, and that turns off the movement check
    /// in DelayMs.
    /// </summary>
    public void RecordLeftPress() { Point? point; try{point=cursor();}catch{point=null;} lock(gate)last=(now(),point); }
    public int DelayMs() { (double At,Point? Cursor)recorded; lock(gate){if(last is not {} value)return 0;recorded=value;}
        // If the metrics fail, the code falls back to a 500 ms time and a 4 by 4 area.
        DoubleClick threshold; try{threshold=metrics();}catch{threshold=new DoubleClick(500,4,4);} var elapsed=now()-recorded.At;
        // A clock that ran backwards or gave a non-finite value leads to the longest delay, not to
        // no delay.
        if(!double.IsFinite(elapsed)||elapsed<0)return MaxDelayMs;
        var remaining=threshold.TimeMs+MarginMs-elapsed; if(remaining<=0)return 0; Point? current; try{current=cursor();}catch{current=null;}
        // The double-click area is centred on the first press, so moving more than half its width
        // or height ends the risk. Example: width 4 and dx 3 gives 6 > 4, so the result is 0.
        if(current is {} cursorPoint && recorded.Cursor is {} lastCursor && (Math.Abs(cursorPoint.X-lastCursor.X)*2>threshold.Width||Math.Abs(cursorPoint.Y-lastCursor.Y)*2>threshold.Height))return 0;
        // Example: a 500 ms threshold with 100 ms elapsed gives 500+15-100 = 415. The result is
        // capped at 900.
        return (int)Math.Min(MaxDelayMs,Math.Ceiling(remaining));
    }
    /// <summary>
    /// The deadline is fixed up front, so poll overshoot never lengthens the total wait. allowed is
    /// checked before each sleep and once at the end, and false means the click must not happen.
    /// </summary>
    public async Task<bool> Wait(Func<bool> allowed) { var remaining=DelayMs(); var deadline=now()+remaining; while(remaining>0){if(!allowed())return false;await delay(Math.Min(PollMs,remaining));var left=deadline-now();remaining=double.IsFinite(left)&&left>0?(int)Math.Ceiling(left):0;} return allowed(); }
    private static DoubleClick SystemMetrics() { return new((int)GetDoubleClickTime(),GetSystemMetrics(36),GetSystemMetrics(37)); }
    private static Point? CursorPosition() { return GetCursorPos(out var point)?new Point(point.X,point.Y):null; }
    [StructLayout(LayoutKind.Sequential)]private struct NativePoint{public int X;public int Y;}
    public readonly record struct DoubleClick(int TimeMs,int Width,int Height);
    public readonly record struct Point(int X,int Y);
}
