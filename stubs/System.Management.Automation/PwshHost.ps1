# Stand-in for the Windows PowerShell runspace host: the loop run by each pwsh process that the
# System.Management.Automation stand-in starts for one Runspace. It keeps one inner runspace (with the
# module named by PSH_MODULE imported), reads one JSON request per stdin line, runs it and writes every
# output object, error record and progress record as a marked JSON line, then a closing "d" line.
$mark = [string][char]1 + 'PSH '
$stdout = [System.IO.StreamWriter]::new([Console]::OpenStandardOutput(), [System.Text.UTF8Encoding]::new($false))
$stdin = [System.IO.StreamReader]::new([Console]::OpenStandardInput(), [System.Text.UTF8Encoding]::new($false))
$inv = [cultureinfo]::InvariantCulture

function Send($rec) {
    $stdout.WriteLine($mark + (ConvertTo-Json -InputObject $rec -Compress -Depth 100))
    $stdout.Flush()
}

# One value as a typed tree: primitives keep their .NET type, enums their names, arrays and
# dictionaries their items, other objects their properties (to a bounded depth).
function Conv($v, [int]$d) {
    if ($null -eq $v) { return $null }
    $b = $v.psobject.BaseObject
    if ($null -eq $b) { $b = $v }
    $t = $b.GetType()
    if ($b -is [string]) { return @{ t = 'System.String'; v = $b } }
    if ($b -is [enum]) {
        $u = [Enum]::GetUnderlyingType($t)
        $vals = [System.Collections.Generic.List[string]]::new()
        foreach ($x in [Enum]::GetValues($t)) { $vals.Add([Convert]::ToString([Convert]::ChangeType($x, $u), $inv)) }
        return @{ t = 'enum'; n = $t.FullName; u = $u.FullName; v = [Convert]::ToString([Convert]::ChangeType($b, $u), $inv)
            f = $t.IsDefined([FlagsAttribute], $false); m = [Enum]::GetNames($t); mv = $vals.ToArray() }
    }
    if ($b -is [double] -or $b -is [single]) { return @{ t = $t.FullName; v = $b.ToString('R', $inv) } }
    if ($b -is [IntPtr] -or $b -is [UIntPtr]) { return @{ t = 'System.Int64'; v = [string]$b.ToInt64() } }
    if ($t.IsPrimitive -or $b -is [decimal]) { return @{ t = $t.FullName; v = [Convert]::ToString($b, $inv) } }
    if ($b -is [guid]) { return @{ t = 'System.Guid'; v = $b.ToString() } }
    if ($b -is [datetime]) { return @{ t = 'System.DateTime'; v = $b.Ticks; k = [int]$b.Kind } }
    if ($b -is [timespan]) { return @{ t = 'System.TimeSpan'; v = $b.Ticks } }
    # Nested .NET objects (not custom objects, arrays or dictionaries) stop one level down.
    $net = $b -isnot [System.Management.Automation.PSCustomObject] -and $b -isnot [System.Collections.IEnumerable]
    if ($d -ge 4 -or ($net -and $d -ge 2) -or $b -is [scriptblock] -or $b -is [type]) { return @{ t = 'System.String'; v = [string]$b } }
    if ($b -is [System.Collections.IDictionary]) {
        $ks = [System.Collections.Generic.List[object]]::new(); $vs = [System.Collections.Generic.List[object]]::new()
        foreach ($k in $b.Keys) { $ks.Add((Conv $k ($d + 1))); $vs.Add((Conv $b[$k] ($d + 1))) }
        return @{ t = '{}'; k = $ks.ToArray(); v = $vs.ToArray() }
    }
    if ($b -is [System.Collections.IEnumerable] -and $b -isnot [System.Xml.XmlNode]) {
        $items = [System.Collections.Generic.List[object]]::new()
        foreach ($x in $b) { $items.Add((Conv $x ($d + 1))) }
        $e = if ($t.IsArray) { $t.GetElementType().FullName } else { 'System.Object' }
        return @{ t = '[]'; e = $e; v = $items.ToArray() }
    }
    $props = [System.Collections.Generic.List[object]]::new()
    foreach ($p in $v.psobject.Properties) {
        if (-not $p.IsGettable) { continue }
        $pv = $null
        try { $pv = $p.Value } catch { }
        $props.Add(@{ n = $p.Name; v = (Conv $pv ($d + 1)) })
    }
    $s = ''
    try { $s = $v.psobject.ToString() } catch { }
    return @{ t = 'o'; tn = @($v.psobject.TypeNames); s = $s; p = $props.ToArray() }
}

function ErrRec($e) {
    @{ m = $e.Exception.Message; s = $e.ToString(); id = $e.FullyQualifiedErrorId; c = [int]$e.CategoryInfo.Category
       x = $e.Exception.GetType().FullName; tn = [string]$e.TargetObject }
}

$rs = [runspacefactory]::CreateRunspace([initialsessionstate]::CreateDefault())
$rs.Open()
if ($env:PSH_MODULE) {
    $p = [powershell]::Create(); $p.Runspace = $rs
    [void]$p.AddCommand('Import-Module').AddParameter('Name', $env:PSH_MODULE).AddParameter('Global', $true).AddParameter('DisableNameChecking', $true)
    try { [void]$p.Invoke() } catch { [Console]::Error.WriteLine("Import-Module failed: " + $_.Exception.Message) }
    $p.Dispose()
}
Send @{ k = 'ready' }

$queue = [System.Collections.Generic.Queue[string]]::new()
$pending = $stdin.ReadLineAsync()
while ($true) {
    if ($queue.Count -gt 0) { $line = $queue.Dequeue() }
    elseif ($null -eq $pending) { break }
    else {
        $line = $pending.GetAwaiter().GetResult()
        if ($null -eq $line) { break }
        $pending = $stdin.ReadLineAsync()
    }
    $req = ConvertFrom-Json $line -AsHashtable
    if ($req.op -ne 'run') { continue }
    $ps = [powershell]::Create(); $ps.Runspace = $rs
    foreach ($c in $req.cmds) {
        if ($c.script) { [void]$ps.AddScript($c.text) } else { [void]$ps.AddCommand($c.text) }
        foreach ($a in $c.args) {
            $val = if ($null -ne $a.sb) { [scriptblock]::Create($a.sb) } else { $a.v }
            if ($a.n) { [void]$ps.AddParameter($a.n, $val) } else { [void]$ps.AddArgument($val) }
        }
    }
    $in = [System.Management.Automation.PSDataCollection[psobject]]::new(); $in.Complete()
    $out = [System.Management.Automation.PSDataCollection[psobject]]::new()
    $h = $ps.BeginInvoke($in, $out)
    $io = 0; $ie = 0; $ip = 0
    while ($true) {
        $done = $h.IsCompleted
        while ($io -lt $out.Count) { Send @{ k = 'o'; v = (Conv $out[$io] 0) }; $io++ }
        while ($ie -lt $ps.Streams.Error.Count) { $r = ErrRec $ps.Streams.Error[$ie]; $r.k = 'e'; Send $r; $ie++ }
        while ($ip -lt $ps.Streams.Progress.Count) {
            $r = $ps.Streams.Progress[$ip]
            Send @{ k = 'p'; i = $r.ActivityId; a = $r.Activity; d = $r.StatusDescription; o = $r.CurrentOperation
                    pc = $r.PercentComplete; sr = $r.SecondsRemaining; pi = $r.ParentActivityId; rt = [int]$r.RecordType }
            $ip++
        }
        if ($done) { break }
        if ($null -ne $pending -and $pending.IsCompleted) {
            $l = $pending.GetAwaiter().GetResult()
            $pending = if ($null -eq $l) { $null } else { $stdin.ReadLineAsync() }
            if ($null -eq $l -or (ConvertFrom-Json $l).op -eq 'stop') { [void]$ps.BeginStop($null, $null) }
            else { $queue.Enqueue($l) }
        }
        else { [void]$h.AsyncWaitHandle.WaitOne(20) }
    }
    $fail = $null
    try { [void]$ps.EndInvoke($h) } catch { $fail = $_.Exception; if ($fail.InnerException) { $fail = $fail.InnerException } }
    $res = @{ k = 'd'; st = [string]$ps.InvocationStateInfo.State }
    if ($fail -and $fail -isnot [System.Management.Automation.PipelineStoppedException]) {
        $res.r = $fail.Message; $res.x = $fail.GetType().FullName
        if ($fail.ErrorRecord) { $res.er = ErrRec $fail.ErrorRecord }
    }
    Send $res
    $ps.Dispose()
}
$rs.Close()
