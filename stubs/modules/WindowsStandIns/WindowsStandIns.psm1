# Stand-in for the Windows-only cmdlets that Dramerio Core's scripts call (NetQos policies and
# Get-CimInstance Win32_Service), on the machine-state file named by DRAMERIO_MACHINE_STATE.
# Not Windows: a host for running the service here.

function Read-MachineState {
    Get-Content -Raw -LiteralPath $env:DRAMERIO_MACHINE_STATE | ConvertFrom-Json -AsHashtable
}

function Write-MachineState($State) {
    $State | ConvertTo-Json -Depth 20 | Set-Content -LiteralPath $env:DRAMERIO_MACHINE_STATE -Encoding utf8NoBOM
}

function ConvertTo-QosPolicy($Name, $Stored) {
    [pscustomobject]@{
        Name = $Name
        AppPathNameMatchCondition = $Stored.AppPathNameMatchCondition
        IPDstPortMatchCondition = $Stored.IPDstPortMatchCondition
        IPProtocolMatchCondition = $Stored.IPProtocolMatchCondition
        ThrottleRateActionBitsPerSecond = $Stored.ThrottleRateActionBitsPerSecond
        DSCPAction = $Stored.DSCPAction
    }
}

function Get-NetQosPolicy {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string[]]$Name)
    $qos = (Read-MachineState).qos
    $policies = @($qos.Keys | Where-Object { -not $Name -or $_ -in $Name } | ForEach-Object { ConvertTo-QosPolicy $_ $qos[$_] })
    if ($Name -and $policies.Count -eq 0) {
        Write-Error "No MSFT_NetQosPolicySettingData objects found with property 'Name' equal to '$Name'."
    }
    $policies
}

function New-NetQosPolicy {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory, Position = 0)][string]$Name,
        [string]$AppPathNameMatchCondition,
        [uint16]$IPDstPortMatchCondition,
        [ValidateSet('TCP', 'UDP', 'Both')][string]$IPProtocolMatchCondition = 'Both',
        [uint64]$ThrottleRateActionBitsPerSecond,
        [ValidateRange(0, 63)][sbyte]$DSCPAction = -1)
    $state = Read-MachineState
    if ($state.qos.ContainsKey($Name)) {
        Write-Error "Name conflict: a QoS policy named '$Name' already exists."
        return
    }
    $state.qos[$Name] = @{
        AppPathNameMatchCondition = $AppPathNameMatchCondition
        IPDstPortMatchCondition = $IPDstPortMatchCondition
        IPProtocolMatchCondition = $IPProtocolMatchCondition
        ThrottleRateActionBitsPerSecond = $ThrottleRateActionBitsPerSecond
        DSCPAction = $DSCPAction
    }
    Write-MachineState $state
    ConvertTo-QosPolicy $Name $state.qos[$Name]
}

function Remove-NetQosPolicy {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string[]]$Name)
    $state = Read-MachineState
    $found = @($Name | Where-Object { $state.qos.ContainsKey($_) })
    if ($found.Count -eq 0) {
        Write-Error "No MSFT_NetQosPolicySettingData objects found with property 'Name' equal to '$Name'."
        return
    }
    foreach ($policy in $found) {
        if ($PSCmdlet.ShouldProcess($policy)) { $state.qos.Remove($policy) }
    }
    Write-MachineState $state
}

function Get-CimInstance {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$ClassName, [string]$Filter)
    if ($ClassName -ne 'Win32_Service') {
        Write-Error "Invalid class: $ClassName"
        return
    }
    # A running stand-in service is hosted by the process that runs Dramerio Core (the first one above pwsh).
    $serviceHost = (Get-Process -Id $PID).Parent
    while ($serviceHost.ProcessName -eq 'pwsh') { $serviceHost = $serviceHost.Parent }
    $wanted = if ($Filter -match "^\s*Name\s*=\s*'(.*)'\s*$") { $Matches[1] -replace "''", "'" } else { $null }
    $services = (Read-MachineState).services
    foreach ($name in @($services.Keys)) {
        if ($wanted -and $name -ne $wanted) { continue }
        $running = $services[$name] -eq 'running'
        [pscustomobject]@{
            Name = $name
            State = if ($running) { 'Running' } else { 'Stopped' }
            ProcessId = if ($running) { $serviceHost.Id } else { 0 }
        }
    }
}

Export-ModuleMember -Function Get-NetQosPolicy, New-NetQosPolicy, Remove-NetQosPolicy, Get-CimInstance
