/*
 * A Windows Forms dialog that either joins several clips in a user-chosen order or splits one clip
 * into planned parts, then runs that work on a background task. The constructor stacks controls in
 * one column through Add and wires events; in split mode Plan reruns on every mode or value
 * change, so the parts list and the run button follow whether MediaEditing.PlanSplit accepts the
 * input. Execute plans again, captures settings and text, and passes them to MediaEditing.Join or
 * Split off the UI thread, while Progress objects carry percentages and finished paths back to the
 * form. The cancel source serves as the busy flag checked by Execute, the stop button and
 * FormClosing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace Velmevan.Media
{
 internal sealed class MediaToolsWindow:Form
 {
  /// <summary>
  /// Fixed at construction; it picks the labels, the clip-count check and whether Execute calls
  /// Join or Split.
  /// </summary>
  readonly bool joining;
  /// <summary>
  /// List order is the join order, and MoveClip keeps it aligned with the sources items; split mode
  /// only ever uses clips[0].
  /// </summary>
  readonly List<MediaClip> clips;
  readonly ListBox sources=new ListBox{Dock=DockStyle.Fill,IntegralHeight=false,HorizontalScrollbar=true,BorderStyle=BorderStyle.FixedSingle,AccessibleName="Source order"},parts=new ListBox{Dock=DockStyle.Fill,IntegralHeight=false,HorizontalScrollbar=true,BorderStyle=BorderStyle.FixedSingle,AccessibleName="Parts to create"};
  /// <summary>
  /// The mode index 0, 1 or 2 goes straight to PlanSplit, so the order of these choices matters;
  /// format starts empty and is filled in the constructor.
  /// </summary>
  readonly ComboBox mode=Choice("Every duration","Equal number of parts","Custom cut positions"),format=Choice(),quality=Choice("Small","Balanced","High");
  readonly TextBox value=new TextBox{Dock=DockStyle.Top,Text="60",AccessibleName="Split duration, count or source time positions"},folder=new TextBox{Dock=DockStyle.Fill,AccessibleName="Output folder"},name=new TextBox{Dock=DockStyle.Top,AccessibleName="Output filename"};
  readonly Label message=Theme.Label(""),hint=Theme.Label(""),summary=Theme.Label("");
  readonly Button run,stop=Theme.Button("Cancel",false),show=Theme.Button("Show output folder",false);
  readonly AccentProgress progress=new AccentProgress{Dock=DockStyle.Fill,Height=4,Margin=Padding.Empty};
  readonly TableLayoutPanel fields=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,AutoScroll=true,Padding=new Padding(18),Margin=Padding.Empty};
  /// <summary>
  /// Paths of created files, used for the finished and stopped counts; the show button opens the
  /// folder of the first one.
  /// </summary>
  readonly List<string> outputs=new();
  /// <summary>
  /// Non-null only while Execute is running, so it doubles as the busy flag.
  /// </summary>
  CancellationTokenSource cancel;
  /// <summary>
  /// Set when the window is closed mid-run, so Execute can close the form once its cleanup is done.
  /// </summary>
  bool closing;
  /// <summary>
  /// Last successful split plan, or null while the split input is invalid.
  /// </summary>
  List<ClipPart> planned;
  public MediaToolsWindow(bool joining,IEnumerable<Job> jobs)
  {
   this.joining=joining;
   clips=jobs.Select(j=>new MediaClip(j)).ToList();
   // Joining with a single job throws here, before any control is built.
   if(clips.Count==0||(joining&&clips.Count<2)) throw new ArgumentException(joining?"Select at least two files to join.":"Select one file to split.");
   run=Theme.Button(joining?"Join files":"Split file",true);
   Text=(joining?"Join files":"Split file")+" · DorveFen";Icon=Program.LoadIcon();Font=new("Segoe UI",10);ForeColor=Theme.Ink;BackColor=Theme.Canvas;AutoScaleDimensions=new(96,96);AutoScaleMode=AutoScaleMode.Dpi;ClientSize=new(720,735);MinimumSize=new(650,620);StartPosition=FormStartPosition.CenterParent;
   // Rows: the scrolling fields fill the space, then a 4-pixel progress strip, then a 102-pixel
   // action bar.
   var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3};root.ColumnStyles.Add(new(SizeType.Percent,100));root.RowStyles.Add(new(SizeType.Percent,100));root.RowStyles.Add(new(SizeType.Absolute,4));root.RowStyles.Add(new(SizeType.Absolute,102));
   fields.ColumnStyles.Add(new(SizeType.Percent,100));fields.BackColor=Color.White;
   var heading=Theme.Label(joining?"Make one file from your clips":"Turn one file into smaller parts");heading.ForeColor=Theme.Ink;heading.Font=new("Segoe UI",16,FontStyle.Bold);Add(heading);
   var subtitle=Theme.Label(joining?"Clips are joined in this order, using their retained ranges and selected audio tracks.":"Splits use the retained range. Each part is re-encoded for precise cuts.");subtitle.Dock=DockStyle.Top;Add(subtitle);
   var sourceRow=new TableLayoutPanel{ColumnCount=2,Dock=DockStyle.Top,Height=joining?135:56,Margin=new(0,8,0,8)};sourceRow.ColumnStyles.Add(new(SizeType.Percent,100));sourceRow.ColumnStyles.Add(new(SizeType.AutoSize));
   foreach(var c in clips)sources.Items.Add(c);sources.SelectedIndex=0;sourceRow.Controls.Add(sources,0,0);
   if(joining){var buttons=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.TopDown,Dock=DockStyle.Fill,Margin=new(8,0,0,0)};var up=Theme.Button("↑ Move up");var down=Theme.Button("↓ Move down");up.Click+=(_,_)=>MoveClip(-1);down.Click+=(_,_)=>MoveClip(1);buttons.Controls.Add(up);buttons.Controls.Add(down);sourceRow.Controls.Add(buttons,1,0);}
   Add(sourceRow);
   // Changing the mode resets the value to that mode's default (60 seconds, 2 parts, or an empty
   // cut list); setting Text fires TextChanged, which already calls Plan, so Plan runs twice.
   if(!joining){var split=new TableLayoutPanel{AutoSize=true,ColumnCount=2,Dock=DockStyle.Top,Margin=Padding.Empty};split.RowStyles.Add(new(SizeType.AutoSize));split.RowStyles.Add(new(SizeType.Absolute,38));split.ColumnStyles.Add(new(SizeType.Percent,50));split.ColumnStyles.Add(new(SizeType.Percent,50));split.Controls.Add(Theme.Label("Split by"),0,0);split.Controls.Add(Theme.Label("Duration / count / cut positions"),1,0);split.Controls.Add(mode,0,1);split.Controls.Add(value,1,1);Add(split);hint.Dock=DockStyle.Top;hint.Font=new("Segoe UI",9);Add(hint);parts.Height=100;parts.Dock=DockStyle.Top;Add(parts);mode.SelectedIndexChanged+=(_,_)=>{value.Text=mode.SelectedIndex==0?"60":mode.SelectedIndex==1?"2":"";Plan();};value.TextChanged+=(_,_)=>Plan();}
   var outputRow=new TableLayoutPanel{AutoSize=true,Dock=DockStyle.Top,ColumnCount=2,Margin=new(0,8,0,0)};outputRow.RowStyles.Add(new(SizeType.AutoSize));outputRow.RowStyles.Add(new(SizeType.Absolute,38));outputRow.ColumnStyles.Add(new(SizeType.Percent,50));outputRow.ColumnStyles.Add(new(SizeType.Percent,50));outputRow.Controls.Add(Theme.Label("Output format"),0,0);outputRow.Controls.Add(Theme.Label("Quality"),1,0);outputRow.Controls.Add(format,0,1);outputRow.Controls.Add(quality,1,1);Add(outputRow);
   // GIF is never offered for joining, and if any clip lacks video only non-video formats other
   // than GIF remain; for example, joining a video with an audio-only clip offers audio formats
   // and falls back to MP3 when the first clip's format is not among them.
   var allVideo=clips.All(c=>c.Media.HasVideo);var formats=ConversionSettings.Formats.Where(f=>!(joining&&f=="GIF")&&(allVideo||(!new ConversionSettings{Format=f}.VideoOutput&&f!="GIF"))).ToArray();format.Items.AddRange(formats);format.SelectedItem=formats.Contains(clips[0].Settings.Format)?clips[0].Settings.Format:(allVideo?"MP4":"MP3");quality.SelectedIndex=clips[0].Settings.Quality;
   Add(Theme.Label(joining?"Output name (without extension)":"Output name (parts receive numbered suffixes)"));name.Text=joining?"Joined media":Path.GetFileNameWithoutExtension(clips[0].Media.Path);Add(name);
   Add(Theme.Label("Output folder"));folder.Text=clips[0].Settings.OutputFolder(clips[0].Media);
   var folderRow=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=2,Margin=Padding.Empty};folderRow.ColumnStyles.Add(new(SizeType.Percent,100));folderRow.ColumnStyles.Add(new(SizeType.AutoSize));var browse=Theme.Button("Browse...");browse.Click+=(_,_)=>{using var dialog=new FolderBrowserDialog{SelectedPath=folder.Text,Description="Save the new files to"};if(dialog.ShowDialog(this)==DialogResult.OK)folder.Text=dialog.SelectedPath;};folderRow.Controls.Add(folder,0,0);folderRow.Controls.Add(browse,1,0);Add(folderRow);
   summary.Font=new("Segoe UI",9);summary.Dock=DockStyle.Top;Add(summary);
   var bottom=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=2,Padding=new(18,8,18,10),Margin=Padding.Empty};bottom.ColumnStyles.Add(new(SizeType.Percent,100));bottom.ColumnStyles.Add(new(SizeType.AutoSize));bottom.RowStyles.Add(new(SizeType.Percent,100));bottom.RowStyles.Add(new(SizeType.AutoSize));message.Dock=DockStyle.Fill;message.AutoSize=false;message.Margin=Padding.Empty;message.AutoEllipsis=true;bottom.Controls.Add(message,0,0);bottom.SetColumnSpan(message,2);var actionButtons=new FlowLayoutPanel{AutoSize=true,WrapContents=false,Margin=Padding.Empty};actionButtons.Controls.Add(stop);actionButtons.Controls.Add(run);bottom.Controls.Add(show,0,1);bottom.Controls.Add(actionButtons,1,1);show.Visible=false;
   root.Controls.Add(fields,0,0);root.Controls.Add(progress,0,1);root.Controls.Add(bottom,0,2);Controls.Add(root);progress.Visible=false;
   // The same button cancels a running job and otherwise closes; it stays disabled after a cancel
   // until Execute's cleanup enables it again.
   run.Click+=async(_,_)=>await Execute();stop.Click+=(_,_)=>{if(cancel!=null){cancel.Cancel();stop.Enabled=false;message.Text="Stopping… Completed parts are kept.";}else Close();};
   // Opens Explorer on the folder of the first output; any failure is shown as the message.
   show.Click+=(_,_)=>{try{if(outputs.Count>0)System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",Tools.Quote(Path.GetDirectoryName(outputs[0]))){UseShellExecute=true});}catch(Exception ex){message.Text=ex.Message;}};
   // The initial Plan sets the parts list and the run button before the dialog is first shown.
   format.SelectedIndexChanged+=(_,_)=>Describe();quality.SelectedIndexChanged+=(_,_)=>Describe();Describe();if(!joining)Plan();
   // Closing during a run cancels the job and vetoes this close; Execute then calls Close again
   // after cleanup, when cancel is null and the close goes through.
   FormClosing+=(_,e)=>{if(cancel!=null){closing=true;cancel.Cancel();e.Cancel=true;}};
   // On first display, a window taller than the screen's working area is shrunk to fit, with the
   // minimum height lowered so the resize is allowed.
   Shown+=(_,_)=>{var work=Screen.FromControl(this).WorkingArea;if(Height>work.Height){MinimumSize=new(MinimumSize.Width,Math.Min(MinimumSize.Height,work.Height));Height=work.Height;Top=work.Top;}};
  }
  /// <summary>
  /// Selects the first entry only when entries are given, so an empty box has no selection until
  /// filled.
  /// </summary>
  static ComboBox Choice(params string[] values){var box=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Top};box.Items.AddRange(values);if(values.Length>0)box.SelectedIndex=0;return box;}
  /// <summary>
  /// Each call appends an auto-sized row, so controls appear in the order Add is called.
  /// </summary>
  void Add(Control control){fields.RowCount++;fields.RowStyles.Add(new(SizeType.AutoSize));fields.Controls.Add(control,0,fields.RowCount-1);}
  /// <summary>
  /// Moves past either end are ignored, for example from 0 with change -1 gives -1 and returns;
  /// Describe reruns because the first clip, whose settings are the base, may have changed.
  /// </summary>
  void MoveClip(int change){int from=sources.SelectedIndex,to=from+change;if(from<0||to<0||to>=clips.Count)return;var item=clips[from];clips.RemoveAt(from);clips.Insert(to,item);sources.Items.RemoveAt(from);sources.Items.Insert(to,item);sources.SelectedIndex=to;Describe();}
  ConversionSettings OutputSettings()
  {
   // Output settings start from the first clip's and take format and quality from the dialog; the
   // target size and mute are cleared so neither applies to the new files.
   var settings=clips[0].Settings.Copy();settings.Format=(string)format.SelectedItem;settings.Quality=quality.SelectedIndex;settings.TargetMB=0;settings.Mute=false;
   return settings;
  }
  void Describe()
  {
   // Quality has no effect on lossless formats or GIF, so it is disabled for them.
   var settings=OutputSettings();quality.Enabled=!settings.Lossless&&settings.Format!="GIF";summary.Text=joining?(settings.VideoOutput?"Video matches the first clip's output size, at 30 fps. Smaller frames get borders. Audio is stereo; missing or muted tracks become silence. Files are re-encoded.":"Audio is joined as stereo at 48 kHz. Each clip needs an enabled audio track."):"Uses this file's resolution and audio track. Target-size encoding is not applied to parts.";
  }
  void Plan()
  {
   // Cleared first so that when PlanSplit throws, planned stays null and the run button is
   // disabled.
   parts.Items.Clear();planned=null;
   hint.Text=mode.SelectedIndex==0?"Seconds or hh:mm:ss. The last part may be shorter.":mode.SelectedIndex==1?"The retained range is divided into equally long parts.":"Absolute source times, separated by semicolons: 00:00:10; 00:00:25";
   // Each row shows a three-digit index, start, end and duration, such as 001 for the first part;
   // a planning error appears in red as the message.
   try{planned=MediaEditing.PlanSplit(clips[0],mode.SelectedIndex,value.Text);foreach(var part in planned)parts.Items.Add((parts.Items.Count+1).ToString("000")+"    "+MediaInfo.Time(part.Start)+" → "+MediaInfo.Time(part.End)+"    ·    "+MediaInfo.Time(part.Duration));message.Text=planned.Count+" parts will be created";message.ForeColor=Theme.Muted;run.Enabled=true;}catch(Exception ex){message.Text=ex.Message;message.ForeColor=Color.Firebrick;run.Enabled=false;}
  }
  async Task Execute()
  {
   // Ignores a second click while a job is running.
   if(cancel!=null)return;
   try{
    // GetFullPath throws on a malformed path, and the catch below shows that error as the message.
    if(string.IsNullOrWhiteSpace(folder.Text))throw new ArgumentException("Choose an output folder.");Path.GetFullPath(folder.Text);if(File.Exists(folder.Text))throw new ArgumentException("The output path is a file. Choose a folder.");
    // Planning again uses the current text, and the values are read into locals here because the
    // background task must not touch controls.
    if(!joining)planned=MediaEditing.PlanSplit(clips[0],mode.SelectedIndex,value.Text);var settings=OutputSettings();string destination=folder.Text.Trim();string fileName=name.Text;
    cancel=new();fields.Enabled=false;run.Enabled=false;show.Visible=false;stop.Enabled=true;progress.Visible=true;progress.Value=0;outputs.Clear();message.ForeColor=Theme.Ink;message.Text=joining?"Joining files…":"Splitting file…";
    // Both Progress objects are created on the UI thread, so their callbacks run there; a value of
    // 0.42 sets the bar to 420 of 1000 and shows 42%.
    IProgress<double> report=new Progress<double>(v=>{progress.Value=(int)(v*1000);message.Text=(joining?"Joining":"Splitting")+" · "+(v*100).ToString("0")+"%";});IProgress<string> partDone=new Progress<string>(outputs.Add);
    // Join returns one path, while Split reports each part as it finishes, so a stopped split
    // still counts its completed parts.
    if(joining)outputs.Add(await Task.Run(()=>MediaEditing.Join(clips,settings,destination,fileName,cancel.Token,v=>report.Report(v))));else{await Task.Run(()=>MediaEditing.Split(clips[0],planned,settings,destination,fileName,cancel.Token,v=>report.Report(v),partDone.Report));}
    // Cancellation and errors are caught below; cleanup then disposes the token, enables the
    // fields, enables run when joining or a plan exists, turns the stop button into Close, and
    // closes the form if a close was requested.
    message.Text="✓ Finished · "+outputs.Count+(outputs.Count==1?" file created":" files created")+" · originals kept";progress.Value=1000;
   }catch(OperationCanceledException){message.Text="Stopped · "+outputs.Count+" completed parts kept";}
   catch(Exception ex){message.Text=ex.Message;message.ForeColor=Color.Firebrick;}
   finally{if(cancel!=null){cancel.Dispose();cancel=null;}fields.Enabled=true;run.Enabled=joining||planned!=null;stop.Enabled=true;stop.Text="Close";show.Visible=outputs.Count>0;progress.Visible=false;if(closing)Close();}
  }
 }
}
