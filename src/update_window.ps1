# Janela de atualização do PrineTra: mostra o logo, roda o instalador, espera ele terminar e abre o app de novo.
# O App copia este arquivo e o logo para %TEMP%\PrineTra-update e o abre com -Installer, -Version, -AppExe e -Logo.
param([string]$Installer, [string]$Version, [string]$AppExe, [string]$Logo)

Add-Type -AssemblyName System.Windows.Forms
Add-Type -AssemblyName System.Drawing

$form = New-Object System.Windows.Forms.Form
$form.Text = "PrineTra"
$form.FormBorderStyle = "FixedDialog"
$form.ControlBox = $false
$form.StartPosition = "CenterScreen"
$form.ClientSize = New-Object System.Drawing.Size(420, 240)
$form.BackColor = [System.Drawing.Color]::FromArgb(11, 10, 16)

$logoBox = New-Object System.Windows.Forms.PictureBox
$logoBox.SizeMode = "Zoom"
$logoBox.SetBounds(160, 24, 100, 100)
try { $logoBox.Image = [System.Drawing.Image]::FromFile($Logo) } catch { }
$form.Controls.Add($logoBox)

$label = New-Object System.Windows.Forms.Label
$label.Text = "Atualizando o PrineTra para a versão $Version…"
$label.ForeColor = [System.Drawing.Color]::White
$label.TextAlign = "MiddleCenter"
$label.SetBounds(10, 150, 400, 40)
$form.Controls.Add($label)

$form.Add_Shown({
    $form.Refresh()
    Start-Process -FilePath $Installer -Wait   # o instalador assume; a janela espera ele terminar
    Start-Process -FilePath $AppExe
    $form.Close()
})
[void]$form.ShowDialog()
