/*
 * Lets the user build a slideshow from a checkable, reorderable photo list, show one composed
 * still frame for the selected photo, and render the slideshow either to a temporary MP4 that
 * plays inside the window or to a chosen MP4 file. The slideshow options come from the controls
 * through Options, and UpdateControls works out every enabled and visible state from shared
 * fields. Those fields are running (a render is in progress), preview (the current still-frame
 * job), playbackWorkspace (a preview video is playing) and rebuilding (a row move is under way). A
 * render and a playing preview both block editing and still-frame previews, and closing the window
 * waits for a running render to cancel.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace Velmevan.Media{
sealed class PhotoSlideshowWindow:Form{
/// <summary>
/// Custom drag format, so the list only accepts drops of its own rows; the payload is the source
/// row index as text.
/// </summary>
const string DragFormat="Velmevan slideshow row";
readonly PhotoEdits defaults;
readonly ListView order;
readonly ComboBox transition,orientation;
readonly NumericUpDown seconds;
readonly CheckBox edited;
readonly PictureBox frame;
readonly Label summary,state,musicName;
readonly Button up,down,export,stop,play,openFile,showFolder,chooseMusic,removeMusic,close;
readonly ProgressBar progress;
readonly Panel previewSurface;
readonly Label previewCaption;
readonly Playback playback;
readonly System.Windows.Forms.Timer playbackTimer;
/// <summary>
/// preview holds the cancellation source of the newest still-frame job; running holds the active
/// render's source, and while it is non-null editing is disabled.
/// </summary>
CancellationTokenSource preview,running;
/// <summary>
/// Non-null exactly while a preview video plays; it owns the temporary folder holding preview.mp4,
/// which EndPlayback deletes.
/// </summary>
PhotoWorkspace playbackWorkspace;
string music,savedOutput;
/// <summary>
/// rebuilding silences selection and check handlers during MovePhoto's remove and insert;
/// closePending records a close that was refused during a render.
/// </summary>
bool rebuilding,closePending;
public PhotoSlideshowWindow(System.Collections.Generic.IEnumerable<Photo> photos,PhotoEdits defaults){
this.defaults=defaults;
PhotoLayout.SetUp(this,"Make a slideshow",new Size(970,690));MinimumSize=new Size(760,550);
order=new ListView{View=View.Details,CheckBoxes=true,FullRowSelect=true,MultiSelect=false,Dock=DockStyle.Fill,HideSelection=false,AllowDrop=true,AccessibleName="Slideshow order. Use Space to include or exclude the selected photo."};
seconds=PhotoLayout.Number("Seconds per photo",1,120,3,90);seconds.DecimalPlaces=1;seconds.Increment=.5M;
transition=PhotoLayout.Choice("Transition",new[]{"Cut","Crossfade (0.5 s)"});transition.Width=180;
orientation=PhotoLayout.Choice("Frame size",new[]{"1080p landscape","1080p portrait"});orientation.Width=180;
edited=new CheckBox{Text="Use photo edits",Checked=true,AutoSize=true,Margin=new Padding(3,10,3,6)};
frame=new PictureBox{Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom,AccessibleName="Slideshow frame preview",BackColor=Theme.Canvas};
summary=Theme.Label("");state=Theme.Label("");musicName=Theme.Label("No music");
up=Theme.Button("Move up",false);down=Theme.Button("Move down",false);
export=Theme.Button("&Export MP4…",true);stop=Theme.Button("Stop",false);play=Theme.Button("&Preview slideshow",false);
openFile=Theme.Button("Open file",false);showFolder=Theme.Button("Show in folder",false);chooseMusic=Theme.Button("Choose music…",false);removeMusic=Theme.Button("Remove music",false);close=Theme.Button("Close",false);
progress=new ProgressBar{Dock=DockStyle.Fill,Height=6,AccessibleName="Slideshow export progress"};

previewSurface=new Panel{Dock=DockStyle.Fill,BackColor=Color.Black};
previewCaption=PhotoLayout.Heading("Frame preview");
playback=new Playback();playbackTimer=new System.Windows.Forms.Timer{Interval=90};

var root=PhotoLayout.Stack(1);
var split=PhotoLayout.Stack(2);split.Padding=Padding.Empty;split.ColumnStyles[0].Width=45;split.ColumnStyles[1].Width=55;
var left=PhotoLayout.Stack(1);left.Padding=new Padding(0,0,8,0);
PhotoLayout.Add(left,PhotoLayout.Heading("Photo order"),false);
order.Columns.Add("Include photo",240);order.Columns.Add("Source",135);
// Rows whose import failed show "Read error" and start unchecked; Tag keeps the Photo that
// Included and Preview read back.
foreach(Photo p in photos){var i=new ListViewItem(new[]{Path.GetFileName(p.Path),p.ImportError==null?PhotoLayout.Dimensions(p.Dimensions):"Read error"});i.Tag=p;i.Checked=p.ImportError==null;order.Items.Add(i);}
// Selects the first included photo, or the first row when none is included.
if(order.CheckedItems.Count>0)order.CheckedItems[0].Selected=true;else if(order.Items.Count>0)order.Items[0].Selected=true;
PhotoLayout.Add(left,order,true);
PhotoLayout.Add(left,PhotoLayout.Row(up,down),false);
split.Controls.Add(left,0,0);
var settings=PhotoLayout.Stack(1);settings.Padding=Padding.Empty;
PhotoLayout.Add(settings,PhotoLayout.Row(PhotoLayout.Heading("Seconds per photo"),seconds,edited),false);
PhotoLayout.Add(settings,PhotoLayout.Row(PhotoLayout.Heading("Transition"),transition),false);
PhotoLayout.Add(settings,PhotoLayout.Row(PhotoLayout.Heading("Frame"),orientation),false);
PhotoLayout.Add(settings,summary,false);
PhotoLayout.Add(settings,previewCaption,false);
previewSurface.Controls.Add(frame);
PhotoLayout.Add(settings,previewSurface,true);
split.Controls.Add(settings,1,0);
PhotoLayout.Add(root,split,true);
musicName.MaximumSize=new Size(420,0);PhotoLayout.Add(root,PhotoLayout.Row(chooseMusic,removeMusic,musicName),false);
state.AutoSize=false;state.Dock=DockStyle.Fill;state.Height=23;state.AutoEllipsis=true;PhotoLayout.Add(root,state,false);PhotoLayout.Add(root,progress,false);
PhotoLayout.Add(root,PhotoLayout.Row(export,play,stop,openFile,showFolder,close),false);Controls.Add(root);
up.Click+=delegate{if(SelectedIndex>0)MovePhoto(SelectedIndex,SelectedIndex-1);};
down.Click+=delegate{if(SelectedIndex>=0&&SelectedIndex+1<order.Items.Count)MovePhoto(SelectedIndex,SelectedIndex+1);};
order.ItemDrag+=delegate(object sender,ItemDragEventArgs e){if(running!=null)return;var data=new DataObject();data.SetData(DragFormat,((ListViewItem)e.Item).Index.ToString());order.DoDragDrop(data,DragDropEffects.Move);};
order.DragEnter+=OrderingDrag;order.DragOver+=OrderingDrag;
// A drop on the upper half of a row inserts before it, on the lower half after it, and on empty
// space at the end. Removing the source row first shifts later rows up, so targets past it are
// reduced by one. Example: with five rows, dragging row 1 onto the lower half of row 3 gives to=4
// and then MovePhoto(1,3). Dropping a row on its own lower half gives from==to, so nothing moves.
order.DragDrop+=delegate(object sender,DragEventArgs e){int from;if(!int.TryParse(e.Data.GetData(DragFormat) as string,out from))return;Point point=order.PointToClient(new Point(e.X,e.Y));ListViewItem item=order.GetItemAt(point.X,point.Y);int to=item==null?order.Items.Count:item.Index+(point.Y<item.Bounds.Top+item.Bounds.Height/2?0:1);MovePhoto(from,to>from?to-1:to);};
order.SelectedIndexChanged+=async delegate{if(rebuilding)return;UpdateControls();await Preview();};
order.ItemChecked+=async delegate{if(rebuilding)return;UpdateControls();await Preview();};
orientation.SelectedIndexChanged+=async delegate{UpdateControls();await Preview();};
edited.CheckedChanged+=async delegate{await Preview();};
seconds.ValueChanged+=delegate{UpdateControls();};transition.SelectedIndexChanged+=delegate{UpdateControls();};
chooseMusic.Click+=delegate{OpenFileDialog d=new OpenFileDialog{Title="Choose local music",Filter="Audio files|*.mp3;*.m4a;*.aac;*.wav;*.flac;*.ogg;*.opus;*.wma;*.aiff;*.aif|All files|*.*"};using(d){if(d.ShowDialog(this)==DialogResult.OK){music=d.FileName;UpdateControls();}}};
removeMusic.Click+=delegate{music=null;UpdateControls();};close.Click+=delegate{Close();};
// Stop cancels a render when one is running; otherwise it ends the playing preview.
stop.Click+=delegate{if(running!=null){running.Cancel();state.Text="Stopping…";}else EndPlayback("Preview stopped.");};
// While a preview video exists, this button toggles pause instead of starting another render.
play.Click+=async delegate{if(playbackWorkspace!=null){try{playback.SetPaused(!playback.Paused);UpdateControls();}catch(Exception ex){EndPlayback(ex.Message);}return;}await RenderSlideshow(null);};
playbackTimer.Tick+=delegate{UpdatePlayback();};previewSurface.Resize+=delegate{playback.Resize(previewSurface);};
openFile.Click+=delegate{PhotoLayout.OpenResult(savedOutput,false,state);};
showFolder.Click+=delegate{PhotoLayout.OpenResult(savedOutput,true,state);};
export.Click+=async delegate{await Export();};
Shown+=async delegate{PhotoLayout.LimitToScreen(this);UpdateControls();await Preview();};
// A close during a render cancels it and refuses this close; RenderSlideshow's finally calls Close
// again once closePending is set. A playing preview is ended with an empty message, which also
// deletes its temporary folder.
FormClosing+=delegate(object sender,FormClosingEventArgs e){CancelPreview();if(running!=null){closePending=true;running.Cancel();e.Cancel=true;return;}if(playbackWorkspace!=null)EndPlayback("");};
FormClosed+=delegate{playbackTimer.Dispose();playback.Dispose();if(frame.Image!=null)frame.Image.Dispose();};}

/// <summary>
/// Returns -1 when nothing is selected (MultiSelect is off, so there is at most one index).
/// </summary>
int SelectedIndex{get{return order.SelectedIndices.Count==0?-1:order.SelectedIndices[0];}}
Photo[] Included(){return order.Items.Cast<ListViewItem>().Where(i=>i.Checked).Select(i=>(Photo)i.Tag).ToArray();}
/// <summary>
/// Frame count at 30 fps: 3 s gives 90 frames and 2.5 s gives 75. Because the spinner has one
/// decimal place, seconds*30 is always a whole number.
/// </summary>
PhotoSlideshow Options(){var p=new PhotoSlideshow();p.FramesPerPhoto=(int)Math.Round(seconds.Value*PhotoSlideshow.Fps);p.Crossfade=transition.SelectedIndex==1;p.Portrait=orientation.SelectedIndex==1;
p.Music=music;return p;}
/// <summary>
/// Single place that turns running, playbackWorkspace, the checked photos and the music choice into
/// control states and the summary line, so every handler calls it after changing any of them.
/// </summary>
void UpdateControls(){Photo[] items=Included();bool busy=playbackWorkspace!=null;bool ready=running==null&&!busy;TimeSpan length=TimeSpan.FromSeconds(Options().Duration(items.Length));string duration=length.ToString("hh\\:mm\\:ss\\.fff");
summary.Text=items.Length+(items.Length==1?" photo":" photos")+" · "+duration+" · H.264 / 30 fps";
// The unreadable-photo hint is shown only when idle, and it is cleared only if the current text is
// that hint, so other status messages stay.
bool unreadable=items.Any(p=>p.ImportError!=null);if(ready&&unreadable)state.Text="Exclude unreadable photos or retry their import in Photo tools.";else if(ready&&state.Text.StartsWith("Exclude unreadable",StringComparison.Ordinal))state.Text="";
// Play is usable when an export could start, or during playback once the video is attached (to
// pause or resume). Open and Show appear only after a saved export, and only while idle.
export.Enabled=ready&&items.Length>0&&!unreadable;play.Enabled=export.Enabled||busy&&playback.Attached;play.Text=!busy?"&Preview slideshow":playback.Paused?"&Resume preview":"&Pause preview";stop.Visible=!ready;progress.Visible=running!=null;openFile.Visible=showFolder.Visible=(ready&&savedOutput!=null);
order.Enabled=seconds.Enabled=transition.Enabled=orientation.Enabled=edited.Enabled=chooseMusic.Enabled=ready;removeMusic.Enabled=ready&&music!=null;
up.Enabled=ready&&SelectedIndex>0;down.Enabled=ready&&SelectedIndex>=0&&SelectedIndex+1<order.Items.Count;
musicName.Text=music==null?"No music":Path.GetFileName(music);}
void OrderingDrag(object sender,DragEventArgs e){if(running==null&&e.Data.GetDataPresent(DragFormat))e.Effect=DragDropEffects.Move;}
/// <summary>
/// Out-of-range or equal indices are ignored. The checked state is reapplied after the remove and
/// insert, and the preview is refreshed once at the end instead of per event.
/// </summary>
async void MovePhoto(int from,int to){if(from<0||from>=order.Items.Count||to<0||to>=order.Items.Count||from==to)return;rebuilding=true;
ListViewItem item=order.Items[from];bool wasIncluded=item.Checked;order.Items.RemoveAt(from);order.Items.Insert(to,item);item.Checked=wasIncluded;
item.Selected=true;item.Focused=true;item.EnsureVisible();rebuilding=false;UpdateControls();await Preview();}

/// <summary>
/// Cancels and forgets the job; that job's finally sees preview!=cts and leaves any newer job's
/// source alone.
/// </summary>
void CancelPreview(){if(preview!=null){preview.Cancel();preview=null;}}
/// <summary>
/// The box owns its image, so the replaced bitmap is disposed here.
/// </summary>
void SetFrame(Image image){Image old=frame.Image;frame.Image=image;if(old!=null)old.Dispose();}
/// <summary>
/// Composes the chosen photo into one frame at the slideshow frame size in a throwaway workspace on
/// a worker thread, then loads it as a bitmap. Only the latest request may show its result.
/// </summary>
async Task Preview(){
if(rebuilding)return;UpdateControls();CancelPreview();
// No stills while a render runs or a preview video plays, nor before the handle exists or after
// disposal.
if(!IsHandleCreated||running!=null||playbackWorkspace!=null||IsDisposed)return;
// With no selection, falls back to the first included photo.
Photo selected=SelectedIndex>=0?order.Items[SelectedIndex].Tag as Photo:Included().FirstOrDefault();
if(selected==null||selected.ImportError!=null){SetFrame(null);return;}
PhotoEdits edits=edited.Checked?selected.Effective(defaults):new PhotoEdits();
// Stills never set up colorization; the hint points to the preview render, whose RenderSlideshow
// prepares it.
if(edits.Colorize>0&&!PhotoDependencies.ColorReady){SetFrame(null);state.Text="Preview slideshow to set up photo colorization.";return;}
Size size=Options().Frame;CancellationTokenSource cts=new CancellationTokenSource();preview=cts;
try{Bitmap image=await Task.Run(delegate(){using(PhotoWorkspace workspace=new PhotoWorkspace(null)){string path=workspace.File("frame.png");PhotoSlideshow.Compose(selected,edits,size,path,cts.Token);return Photos.LoadBitmap(path);}});
// A result from a superseded or cancelled request, or one arriving after disposal, is disposed
// instead of shown.
if(preview==cts&&!IsDisposed)SetFrame(image);else image.Dispose();}
catch(OperationCanceledException){}
catch(Exception){if(preview==cts&&!IsDisposed){SetFrame(null);state.Text="The selected photo could not be previewed.";}}
finally{if(preview==cts)preview=null;cts.Dispose();}}
async Task Export(){using(SaveFileDialog save=new SaveFileDialog{Title="Save slideshow",FileName="Slideshow.mp4",Filter="MP4 video|*.mp4",DefaultExt="mp4",OverwritePrompt=false})
{if(save.ShowDialog(this)==DialogResult.OK)await RenderSlideshow(save.FileName);}}
/// <summary>
/// A null path means a preview render into a temporary workspace. On any outcome, the finally
/// deletes a workspace not yet handed to playback, clears running, refreshes the controls, and
/// completes a pending close.
/// </summary>
async Task RenderSlideshow(string path){
bool reviewing=path==null;Photo[] photos=Included();
// Edits follow the same rule as the still preview, and colorization needs the user's confirmation
// before anything starts.
PhotoEdits[] edits=photos.Select(EditsFor).ToArray();bool colorize=edits.Any(Colorizes);
if(colorize&&!PhotoLayout.ConfirmColor(this,false))return;
PhotoSlideshow options=Options();CancelPreview();CancellationTokenSource cts=new CancellationTokenSource();running=cts;
progress.Value=0;state.Text=reviewing?"Preparing slideshow preview…":"Preparing slideshow…";UpdateControls();
// Export progress fills 95% of the bar, and the saved case sets 100. Example: with 4 photos and 2
// done, 2*95/4 gives 47. Reports are dropped after cancellation or once another render has
// replaced running.
IProgress<Tuple<int,string>> update=new Progress<Tuple<int,string>>(p=>{if(running!=cts||cts.IsCancellationRequested)return;progress.Value=p.Item1*95/photos.Length;state.Text=p.Item2;});
PhotoWorkspace workspace=null;
try{if(colorize){IProgress<string> text=new Progress<string>(s=>{if(running==cts)state.Text=s;});await PhotoDependencies.PrepareColor(text.Report,cts.Token,false);}
if(reviewing){workspace=new PhotoWorkspace(null);path=workspace.File("preview.mp4");}
// Export returns the written file's path, which becomes savedOutput or the video to play.
string video=await Task.Run(()=>options.Export(photos,edits,path,cts.Token,(done,text)=>update.Report(Tuple.Create(done,text)),reviewing));
if(reviewing){
MediaInfo info=await Task.Run(()=>MediaInfo.Probe(video,cts.Token));
cts.Token.ThrowIfCancellationRequested();
ConversionSettings previewSettings=new ConversionSettings{AudioIndex=info.DefaultAudio};
// Ownership of the temporary folder moves to playbackWorkspace, and clearing workspace stops the
// finally from deleting the file being played.
playback.Play(info,previewSettings,0,100,previewSurface.ClientSize);playbackWorkspace=workspace;workspace=null;
// The timer then polls until the player attaches to the preview surface.
state.Text="Starting preview…";playbackTimer.Start();}
else{savedOutput=video;state.Text="Saved "+video;progress.Value=100;}}
catch(OperationCanceledException){state.Text=reviewing?"Preview stopped.":"Slideshow stopped.";}
catch(Exception ex){state.Text=ex.Message;PhotoLayout.ShowError(this,ex);}
finally{if(workspace!=null)workspace.Dispose();running=null;cts.Dispose();UpdateControls();if(closePending)Close();}}

/// <summary>
/// Runs every 90 ms during playback. When the player stops it ends playback; on the first
/// successful attach it hides the still frame; after that it shows the position and the paused
/// state.
/// </summary>
void UpdatePlayback(){try
{
if(!playback.Running){EndPlayback(null);return;}
if(!playback.Attached&&playback.Attach(previewSurface)){frame.Hide();previewCaption.Text="Slideshow preview";UpdateControls();}
if(playback.Attached)state.Text=TimeSpan.FromSeconds(Math.Max(0,playback.Position)).ToString("hh\\:mm\\:ss")+(playback.Paused?" · Paused":" · Playing slideshow preview");
}
catch(Exception ex){EndPlayback(ex.Message);}}
/// <summary>
/// A null message shows the player's error text, or "Preview finished." when that text is empty.
/// The player is stopped before its temporary folder is deleted.
/// </summary>
void EndPlayback(string message){playbackTimer.Stop();playback.Stop();
if(playbackWorkspace!=null){playbackWorkspace.Dispose();playbackWorkspace=null;}
frame.Show();previewCaption.Text="Frame preview";state.Text=message??(playback.Error.Length==0?"Preview finished.":playback.Error.Trim());UpdateControls();}
/// <summary>
/// With edits turned off, each photo gets a default PhotoEdits instead of its effective edits.
/// </summary>
PhotoEdits EditsFor(Photo p){return edited.Checked?p.Effective(defaults):new PhotoEdits();}
static bool Colorizes(PhotoEdits e){return e.Colorize>0;}
}}
