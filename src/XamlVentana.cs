/*
 * Supplies the entire main window as one XAML string: a fixed 250-unit sidebar on the left and a
 * three-row content area on the right. Every colour comes through a DynamicResource key, so
 * brushes are resolved at runtime. Replacing those resources recolours the live window without
 * rebuilding it. Controls that code must reach carry an x:Name, and renaming one here breaks any
 * lookup by that name. Command buttons and navigation entries share two templates that take their
 * icon glyph from Tag and their label from Content.
 */
namespace Edith
{
    /// <summary>
    /// Styles sit in Window.Resources ahead of the controls because the StaticResource references
    /// to Nav and Btn are resolved at load time in document order. NavAlto and BtnAlto are Double
    /// resources declared through the sys namespace mapped to mscorlib. They reach the templates
    /// through DynamicResource, so changing them at runtime resizes every nav row and button. All
    /// nav RadioButtons share GroupName nav, so checking one unchecks the rest, and a checked item
    /// shows the 3-unit accent bar. Buttons dim to 0.85 opacity on hover and 0.4 when disabled. The
    /// keyless ScrollBar style applies implicitly and keeps only a thumb.
    /// </summary>
    static class XamlVentana
    {
        /// <summary>
        /// In the sidebar DockPanel the header is docked to the top and the button and status
        /// footer to the bottom, so the navigation list, added last, fills the remaining height and
        /// scrolls on its own. The progress bar and status text start Collapsed. Right-docked
        /// header buttons stack from the edge inward in declaration order, so Acerca de ends up
        /// rightmost, then Reportar, then the theme button. Page content goes into the contenido
        /// ContentControl, inside a viewer with horizontal scrolling disabled, so content must fit
        /// the column width. The footer sets LastChildFill to false so txtSync keeps its natural
        /// width.
        /// </summary>
        public const string Texto = @"<Window xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
        xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
        xmlns:sys=""clr-namespace:System;assembly=mscorlib""
        Title=""E.D.I.T.H."" Width=""1440"" Height=""960"" MinWidth=""820"" MinHeight=""560""
        WindowStartupLocation=""CenterScreen"" Background=""{DynamicResource BgVentana}""
        FontFamily=""Segoe UI Variable Text, Segoe UI"" FontSize=""14"" Foreground=""{DynamicResource Texto}""
        UseLayoutRounding=""True"" SnapsToDevicePixels=""True"">
  <Window.Resources>
    <sys:Double x:Key=""NavAlto"">38</sys:Double>
    <sys:Double x:Key=""BtnAlto"">40</sys:Double>
    <Style x:Key=""Nav"" TargetType=""RadioButton"">
      <Setter Property=""Foreground"" Value=""{DynamicResource NavTexto}""/>
      <Setter Property=""Margin"" Value=""12,2,12,2""/>
      <Setter Property=""Cursor"" Value=""Hand""/>
      <Setter Property=""GroupName"" Value=""nav""/>
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""RadioButton"">
            <Border x:Name=""bg"" Background=""Transparent"" CornerRadius=""8"" Height=""{DynamicResource NavAlto}"">
              <Grid>
                <Border x:Name=""bar"" Width=""3"" Height=""18"" CornerRadius=""2"" Background=""{DynamicResource Acento}"" HorizontalAlignment=""Left"" Visibility=""Collapsed""/>
                <StackPanel Orientation=""Horizontal"" Margin=""16,0,0,0"" VerticalAlignment=""Center"">
                  <TextBlock Text=""{TemplateBinding Tag}"" FontFamily=""Segoe Fluent Icons, Segoe MDL2 Assets"" FontSize=""16"" Width=""26"" VerticalAlignment=""Center""/>
                  <ContentPresenter VerticalAlignment=""Center"" Margin=""6,0,0,0""/>
                </StackPanel>
              </Grid>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True"">
                <Setter TargetName=""bg"" Property=""Background"" Value=""{DynamicResource NavHover}""/>
              </Trigger>
              <Trigger Property=""IsChecked"" Value=""True"">
                <Setter TargetName=""bg"" Property=""Background"" Value=""{DynamicResource NavSel}""/>
                <Setter TargetName=""bar"" Property=""Visibility"" Value=""Visible""/>
                <Setter Property=""Foreground"" Value=""{DynamicResource NavTextoSel}""/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>

    <Style x:Key=""Btn"" TargetType=""Button"">
      <Setter Property=""Foreground"" Value=""White""/>
      <Setter Property=""Background"" Value=""{DynamicResource Acento}""/>
      <Setter Property=""Height"" Value=""{DynamicResource BtnAlto}""/>
      <Setter Property=""Margin"" Value=""0,0,0,8""/>
      <Setter Property=""Cursor"" Value=""Hand""/>
      <Setter Property=""FontWeight"" Value=""SemiBold""/>
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""Button"">
            <Border x:Name=""b"" Background=""{TemplateBinding Background}"" CornerRadius=""8"">
              <StackPanel Orientation=""Horizontal"" HorizontalAlignment=""Center"" VerticalAlignment=""Center"">
                <TextBlock Text=""{TemplateBinding Tag}"" FontFamily=""Segoe Fluent Icons, Segoe MDL2 Assets"" FontSize=""14"" Margin=""0,0,8,0"" VerticalAlignment=""Center""/>
                <ContentPresenter VerticalAlignment=""Center""/>
              </StackPanel>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True"">
                <Setter TargetName=""b"" Property=""Opacity"" Value=""0.85""/>
              </Trigger>
              <Trigger Property=""IsEnabled"" Value=""False"">
                <Setter TargetName=""b"" Property=""Opacity"" Value=""0.4""/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>

    <Style TargetType=""ScrollBar"">
      <Setter Property=""Width"" Value=""10""/>
      <Setter Property=""Background"" Value=""Transparent""/>
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""ScrollBar"">
            <Track x:Name=""PART_Track"" IsDirectionReversed=""True"">
              <Track.Thumb>
                <Thumb>
                  <Thumb.Template>
                    <ControlTemplate TargetType=""Thumb"">
                      <Border CornerRadius=""4"" Margin=""2,0,2,0"" Background=""{DynamicResource Thumb}""/>
                    </ControlTemplate>
                  </Thumb.Template>
                </Thumb>
              </Track.Thumb>
            </Track>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
  </Window.Resources>

  <Grid>
    <Grid.ColumnDefinitions>
      <ColumnDefinition Width=""250""/>
      <ColumnDefinition Width=""*""/>
    </Grid.ColumnDefinitions>

    <Border Grid.Column=""0"" Background=""{DynamicResource BgLateral}"" BorderBrush=""{DynamicResource BordeLateral}"" BorderThickness=""0,0,1,0"">
      <DockPanel>
        <StackPanel x:Name=""panelCab"" DockPanel.Dock=""Top"" Margin=""22,26,22,16"">
          <StackPanel Orientation=""Horizontal"">
            <ContentControl x:Name=""logoLateral"" Width=""46"" Height=""46"" Focusable=""False""/>
            <StackPanel Margin=""12,0,0,0"" VerticalAlignment=""Center"">
              <TextBlock Text=""E.D.I.T.H."" FontSize=""20"" FontWeight=""Bold""/>
            </StackPanel>
          </StackPanel>
          <TextBlock x:Name=""txtSignif"" Text=""Evaluación y Diagnóstico Inteligente de Tecnología y Hardware"" Margin=""0,10,0,0"" FontSize=""12"" Foreground=""{DynamicResource TextoSec}"" TextWrapping=""Wrap""/>
          <TextBlock x:Name=""txtEquipo"" Margin=""0,14,0,0"" FontSize=""12"" Foreground=""{DynamicResource TextoSec}"" TextWrapping=""Wrap""/>
        </StackPanel>

        <StackPanel x:Name=""panelPie"" DockPanel.Dock=""Bottom"" Margin=""18,10,18,18"">
          <Button x:Name=""btnEscanear"" Style=""{StaticResource Btn}"" Tag=""&#xE768;"" Content=""Iniciar escaneo""/>
          <Button x:Name=""btnGuardar"" Style=""{StaticResource Btn}"" Background=""{DynamicResource BtnSec}"" Foreground=""{DynamicResource BtnSecTexto}"" Tag=""&#xE74E;"" Content=""Guardar reporte""/>
          <ProgressBar x:Name=""barra"" Height=""3"" Margin=""0,8,0,10"" IsIndeterminate=""True"" Foreground=""{DynamicResource Acento}"" Background=""{DynamicResource BtnSec}"" BorderThickness=""0"" Visibility=""Collapsed""/>
          <TextBlock x:Name=""txtEstado"" Margin=""0,4,0,0"" FontSize=""12"" Foreground=""{DynamicResource TextoSec}"" TextWrapping=""Wrap"" Text="""" Visibility=""Collapsed""/>
          <TextBlock x:Name=""txtAdmin"" FontSize=""12"" Margin=""0,6,0,0"" TextWrapping=""Wrap""/>
        </StackPanel>

        <ScrollViewer VerticalScrollBarVisibility=""Auto"" HorizontalScrollBarVisibility=""Disabled"">
        <StackPanel Margin=""0,4,0,8"">
          <TextBlock x:Name=""lblGeneral"" Text=""GENERAL"" Margin=""30,6,0,6"" FontSize=""11"" FontWeight=""SemiBold"" Foreground=""{DynamicResource TextoTenue}""/>
          <RadioButton x:Name=""navresumen"" Style=""{StaticResource Nav}"" Tag=""&#xE80F;"" Content=""Resumen""/>
          <TextBlock x:Name=""lblComp"" Text=""COMPONENTES"" Margin=""30,16,0,6"" FontSize=""11"" FontWeight=""SemiBold"" Foreground=""{DynamicResource TextoTenue}""/>
          <RadioButton x:Name=""navcpu"" Style=""{StaticResource Nav}"" Tag=""&#xEC4A;"" Content=""Procesador""/>
          <RadioButton x:Name=""navram"" Style=""{StaticResource Nav}"" Tag=""&#xE7B8;"" Content=""Memoria RAM""/>
          <RadioButton x:Name=""navplaca"" Style=""{StaticResource Nav}"" Tag=""&#xE964;"" Content=""Placa madre""/>
          <RadioButton x:Name=""navdisco"" Style=""{StaticResource Nav}"" Tag=""&#xEDA2;"" Content=""Almacenamiento""/>
          <RadioButton x:Name=""navbat"" Style=""{StaticResource Nav}"" Tag=""&#xE83F;"" Content=""Batería""/>
          <RadioButton x:Name=""navso"" Style=""{StaticResource Nav}"" Tag=""&#xE770;"" Content=""Sistema operativo""/>
          <RadioButton x:Name=""navoffice"" Style=""{StaticResource Nav}"" Tag=""&#xE8A5;"" Content=""Microsoft Office""/>
        </StackPanel>
        </ScrollViewer>
      </DockPanel>
    </Border>

    <Grid Grid.Column=""1"">
      <Grid.RowDefinitions>
        <RowDefinition Height=""Auto""/>
        <RowDefinition Height=""*""/>
        <RowDefinition Height=""Auto""/>
      </Grid.RowDefinitions>
      <DockPanel Margin=""36,28,36,16"">
        <Button x:Name=""btnAcerca"" DockPanel.Dock=""Right"" VerticalAlignment=""Top"" Width=""140"" Margin=""10,2,0,0"" Style=""{StaticResource Btn}"" Background=""{DynamicResource BtnSec}"" Foreground=""{DynamicResource BtnSecTexto}"" Tag=""&#xE946;"" Content=""Acerca de""/>
        <Button x:Name=""btnReportar"" DockPanel.Dock=""Right"" VerticalAlignment=""Top"" Width=""130"" Margin=""10,2,0,0"" Style=""{StaticResource Btn}"" Background=""{DynamicResource BtnSec}"" Foreground=""{DynamicResource BtnSecTexto}"" Tag=""&#xE7C1;"" Content=""Reportar"" ToolTip=""Reportar una corrección de marca""/>
        <Button x:Name=""btnTema"" DockPanel.Dock=""Right"" VerticalAlignment=""Top"" Width=""150"" Margin=""16,2,0,0"" Style=""{StaticResource Btn}"" Background=""{DynamicResource BtnSec}"" Foreground=""{DynamicResource BtnSecTexto}"" Tag=""&#xE708;"" Content=""Modo oscuro""/>
        <StackPanel>
          <TextBlock x:Name=""txtTitulo"" FontSize=""26"" FontWeight=""SemiBold""/>
          <TextBlock x:Name=""txtSubtitulo"" FontSize=""13"" Foreground=""{DynamicResource TextoSec}"" Margin=""0,4,0,0"" TextWrapping=""Wrap""/>
        </StackPanel>
      </DockPanel>
      <ScrollViewer x:Name=""scrollContenido"" Grid.Row=""1"" VerticalScrollBarVisibility=""Auto"" HorizontalScrollBarVisibility=""Disabled"" Padding=""36,4,24,24"">
        <ContentControl x:Name=""contenido"" Focusable=""False""/>
      </ScrollViewer>
      <Border Grid.Row=""2"" BorderThickness=""0,1,0,0"" BorderBrush=""{DynamicResource BordeLateral}"" Background=""{DynamicResource BgLateral}"" Padding=""36,7,24,7"">
        <DockPanel LastChildFill=""False"">
          <TextBlock x:Name=""txtPie"" DockPanel.Dock=""Right"" FontSize=""12"" Foreground=""{DynamicResource TextoSec}""/>
          <TextBlock x:Name=""txtSync"" DockPanel.Dock=""Left"" FontSize=""12"" Foreground=""{DynamicResource TextoSec}""/>
        </DockPanel>
      </Border>
    </Grid>
  </Grid>
</Window>";
    }
}
