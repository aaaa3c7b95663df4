using Prirovia.Desktop.Host.Native;
namespace Prirovia.Desktop.Host.Input;
sealed class SerialWork
{
    private readonly object gate = new();
    private Task tail = Task.CompletedTask;
    /// <summary>
    /// Each job chains onto the previous tail, and the tail swallows that job's outcome, so a
    /// faulted or cancelled job never stops later ones. Jobs always run one at a time in submission
    /// order.
    /// </summary>
    public Task<T> Run<T>(Func<Task<T>> work){lock(gate){var next=tail.ContinueWith(_=>work(),CancellationToken.None,TaskContinuationOptions.None,TaskScheduler.Default).Unwrap();tail=next.ContinueWith(_=>{},CancellationToken.None,TaskContinuationOptions.None,TaskScheduler.Default);return next;}}
    public Task Run(Func<Task> work)=>Run(async()=>{await work();return true;});
}
public sealed class SystemInputTimers : IInputTimers { public static readonly SystemInputTimers Instance=new();
    /// <summary>
    /// The timer is created disarmed and started only after the variable is assigned, so the
    /// callback can always dispose its own timer.
    /// </summary>
    public object Schedule(Action callback,int delayMs){System.Threading.Timer? timer=null;timer=new System.Threading.Timer(_=>{timer?.Dispose();callback();},null,System.Threading.Timeout.Infinite,System.Threading.Timeout.Infinite);timer.Change(delayMs,System.Threading.Timeout.Infinite);return timer;}
    public void Cancel(object handle){(handle as System.Threading.Timer)?.Dispose();}
}
public static class RemotePointerButtons
{
    /// <summary>
    /// Any value other than Left or Right is reported as "middle".
    /// </summary>
    public static string Name(RemotePointerButton button)=>button switch{RemotePointerButton.Left=>"left",RemotePointerButton.Right=>"right",_=>"middle"};
    public static RemotePointerButton? Parse(string? value)=>value switch{"left"=>RemotePointerButton.Left,"right"=>RemotePointerButton.Right,"middle"=>RemotePointerButton.Middle,_=>null};
}
public sealed class RemotePointerLease
{
    private sealed class Hold
    {
        public Hold(string owner,string source,int revision){Owner=owner;Source=source;Buttons=new List<RemotePointerButton>();Revision=revision;}
        public string Owner{get;}public string Source{get;}public List<RemotePointerButton> Buttons{get;}public int Revision{get;}
    }
    private readonly SerialWork work=new();
    private readonly Func<RemotePointerButton,Task<bool>> releaseNative;
    private readonly int leaseMs;
    private readonly IInputTimers timers;
    private Hold? hold;
    private int revision, timerRevision;
    private object? timer;
    private readonly object timerGate=new();
    public RemotePointerLease(Func<RemotePointerButton,Task<bool>> releaseNative,int leaseMs=5000,IInputTimers? timers=null){this.releaseNative=releaseNative;this.leaseMs=leaseMs;this.timers=timers??SystemInputTimers.Instance;}
    private async Task<bool> ReleaseNative(RemotePointerButton button){try{return await releaseNative(button);}catch{return false;}}
    /// <summary>
    /// Each arm bumps timerRevision, so a callback from an earlier timer that fires late is
    /// ignored. The release is queued through the serial work and checked again there, because a
    /// newer arm or a different hold may have taken over while it waited.
    /// </summary>
    private void Arm(Hold armed){int armedRevision;lock(timerGate){if(timer!=null)timers.Cancel(timer);armedRevision=++timerRevision;timer=timers.Schedule(()=>{lock(timerGate){if(timerRevision!=armedRevision)return;timer=null;}_=work.Run(async()=>{bool current;lock(timerGate)current=timerRevision==armedRevision;if(current&&ReferenceEquals(hold,armed))await ReleaseNow(armed);return true;});},leaseMs);}}
    private void Disarm(){lock(timerGate){if(timer!=null)timers.Cancel(timer);timer=null;}}
    /// <summary>
    /// Only buttons whose native release succeeded are removed. If any remain, the lease is
    /// re-armed and the release is retried when it expires, and the hold is kept until every button
    /// is up.
    /// </summary>
    private async Task<bool> ReleaseNow(Hold released){if(!ReferenceEquals(hold,released))return true;foreach(var button in released.Buttons.ToArray()){if(await ReleaseNative(button))released.Buttons.Remove(button);}if(released.Buttons.Count>0){Arm(released);return false;}Disarm();hold=null;return true;}
    /// <summary>
    /// This runs after all earlier queued work. An up for a button this owner and source does not
    /// hold reports success without doing anything.
    /// </summary>
    public Task<bool> Button(string owner,string source,RemotePointerButton button,string action,Func<bool> allowed,Func<Task<bool>> press)=>work.Run(async()=>{
        if(action=="up"){
            var current=hold;
            if(current==null||current.Owner!=owner||current.Source!=source||!current.Buttons.Contains(button))return true;
            // If the native release fails, the button stays held and the lease is re-armed, so the
            // timer retries the release.
            if(!await ReleaseNative(button)){Arm(current);return false;}current.Buttons.Remove(button);if(current.Buttons.Count>0)Arm(current);else await ReleaseNow(current);return true;
        }
        if(!allowed())return false;
        // Another owner's or source's hold must be fully released before a new press; if any
        // button stays down, the press is refused.
        if(hold!=null&&(hold.Owner!=owner||hold.Source!=source))if(!await ReleaseNow(hold))return false;
        // allowed is checked again because releasing the other hold awaited native calls.
        if(!allowed())return false;
        var active=hold??new Hold(owner,source,++revision);hold=active;
        // A repeated down for a button already held only extends the lease and is not pressed
        // again.
        if(active.Buttons.Contains(button)){Arm(active);return true;}
        // The button is recorded and armed before the press, so a press that hangs or
        // half-succeeds is still released when the lease expires.
        active.Buttons.Add(button);Arm(active);
        bool ok;
        try{ok=await press();}catch{ok=false;}
        // If the press fails or permission was lost meanwhile, every button in the hold is
        // released, not only this one.
        if(!ok||!allowed()){await ReleaseNow(active);return false;}
        Arm(active);return true;
    });
    public Task<bool> Move(string owner,string source,Func<bool> allowed,Func<Task<bool>> move)=>work.Run(async()=>{
        var current=hold;
        // Losing permission drops this owner's hold even if it came from another source.
        if(!allowed()){if(current?.Owner==owner)await ReleaseNow(current);return false;}
        if(current!=null&&(current.Owner!=owner||current.Source!=source))return false;
        bool ok;
        try{ok=await move();}catch{ok=false;}
        if(current!=null){if(!allowed()||!ok)await ReleaseNow(current);else Arm(current);}
        // allowed is checked again after the move, so permission lost during the move reports
        // failure.
        return ok&&allowed();
    });
    public Task Heartbeat(string owner)=>work.Run(async()=>{if(hold?.Owner==owner)Arm(hold);await Task.CompletedTask;return true;});
    /// <summary>
    /// With no owner given, any hold is released; if there is no hold, the call reports success.
    /// </summary>
    public Task<bool> Release(string? owner=null)=>work.Run(async()=>{var current=hold;return current==null||(owner!=null&&current.Owner!=owner)||await ReleaseNow(current);});
}
public readonly record struct RemoteControllerControlBinding(string OwnerId,int Generation);
public readonly record struct RemoteControllerControlSnapshot(RemoteControllerControlBinding Binding,double TouchedAt,double ExpiresAt,bool Expired);
public sealed class RemoteControllerControlLease
{
    private readonly int ttlMs;private readonly Func<double> clock;private string? ownerId;private int generation;private double touchedAt,expiresAt;private readonly object gate=new();
    public RemoteControllerControlLease(int ttlMs,Func<double>? clock=null){if(ttlMs<=0)throw new ArgumentException("Remote Controller control lease TTL must be a positive integer.");this.ttlMs=ttlMs;this.clock=clock??(()=>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());}
    public RemoteControllerControlSnapshot? Current(double? now=null){lock(gate){if(ownerId==null)return null;var effective=now??clock();return new(new(ownerId,generation),touchedAt,expiresAt,effective>=expiresAt);}}
    /// <summary>
    /// This reads the snapshot without its Expired flag, so a binding is returned even after the
    /// TTL has passed.
    /// </summary>
    public RemoteControllerControlBinding? BindingFor(string owner){var current=Current();return current?.Binding.OwnerId==owner?current.Value.Binding:null;}
    public RemoteControllerControlBinding Claim(string owner,double? now=null){
        if(NativeTrim(owner).Length==0)throw new ArgumentException("Remote Controller owner id is required.");
        // Re-claiming by the same owner keeps the generation and only extends expiry, even after
        // it has expired. An expired lease held by another owner still blocks the claim until it
        // is released.
        lock(gate){var effective=now??clock();var current=Current(effective);if(current is{} state&&state.Binding.OwnerId!=owner)throw new InvalidOperationException("Remote Controller control ownership must be released before transfer.");if(current==null){ownerId=owner;generation++;}touchedAt=effective;expiresAt=effective+ttlMs;return new(owner,generation);}
    }
    /// <summary>
    /// Release bumps the generation, so the next claim gets a generation no earlier binding can
    /// match.
    /// </summary>
    public bool Release(RemoteControllerControlBinding binding){lock(gate){if(ownerId!=binding.OwnerId||generation!=binding.Generation)return false;ownerId=null;touchedAt=0;expiresAt=0;generation++;return true;}}
    private static string NativeTrim(string value)=>NativeHelperClient.JsTrim(value);
}
