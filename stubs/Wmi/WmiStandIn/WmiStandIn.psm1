# Stand-in for WMI of a target Windows computer, which can't be had here, and for the CIM and
# scheduled-task cmdlets that PowerShell on Linux lacks: each answers from
# $env:WMI_STANDIN/<computer>/<Class>.json, an array of instances. A computer with no folder, or a
# class with no file, fails as the real cmdlet does.

function Get-StandInInstance([string]$ComputerName, [string]$ClassName) {
    if (-not $ComputerName -or $ComputerName -in '.', 'localhost') { $ComputerName = [Environment]::MachineName }
    $dir = Join-Path $env:WMI_STANDIN $ComputerName
    if (-not (Test-Path -LiteralPath $dir)) {
        throw "WinRM cannot complete the operation. Verify that the specified computer name $ComputerName is valid."
    }
    $file = Join-Path $dir "$ClassName.json"
    if (-not (Test-Path -LiteralPath $file)) { throw "Invalid class $ClassName" }
    Get-Content -Raw -LiteralPath $file | ConvertFrom-Json | ForEach-Object { $_ }
}

function Get-CimInstance {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$ClassName, [string]$Namespace, [string]$ComputerName)
    Get-StandInInstance $ComputerName $ClassName
}

function Get-ScheduledTask {
    [CmdletBinding()]
    param([string]$CimSession)
    Get-StandInInstance $CimSession MSFT_ScheduledTask |
        Add-Member -NotePropertyName PSComputerName -NotePropertyValue $CimSession -PassThru
}

function Get-ScheduledTaskInfo {
    [CmdletBinding()]
    param([Parameter(ValueFromPipeline = $true)]$InputObject)
    process {
        Get-StandInInstance $InputObject.PSComputerName MSFT_TaskDynamicInfo |
            Where-Object { $_.TaskName -eq $InputObject.TaskName -and $_.TaskPath -eq $InputObject.TaskPath }
    }
}

Export-ModuleMember -Function Get-CimInstance, Get-ScheduledTask, Get-ScheduledTaskInfo
