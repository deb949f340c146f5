/*
 * Finds thin vertical lines and narrow ridges that stay at the same column across three
 * consecutive frames, and rewrites those pixels in an output buffer; it also picks video frames by
 * timestamp. FilmScratches.Analyze must run on every frame, after its Pixels are filled, before
 * that frame is passed to Repair as before, current or after, because Repair compares the Lines
 * and Ridges that Analyze stores. The two vote arrays are per-instance scratch state, so one
 * instance must not analyze two frames at once. FrameNavigator.Resolve asks its cached windows
 * first, then probes ever wider time windows until Find can answer, all under one lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using System.Linq;
namespace Velmevan.Media
{
/// <summary>
/// Detects thin vertical scratches that persist across neighboring frames and repairs them by interpolating from the pixels beside them.
/// Line values hold the sign (+1 bright, -1 dark) times the scratch width in pixels (1 to 3).
/// Ridge values are +1/-1 for bright/dark luma ridges and +2/-2 for bright/dark blue-chroma ridges.
/// </summary>
internal sealed class FilmScratches
{
    /// <summary>
    /// Rows are grouped into bands of this many rows; detection and repair decide per band and
    /// column, and the last band may be shorter.
    /// </summary>
    private const int BandHeight=24;
    private const int MinimumContrast=17;
    private const int FlankTolerance=13;
    private readonly int width,height,bands;
    /// <summary>
    /// Six counters per column for the current band: radius 1 to 3 times bright or dark, at index
    /// 6*x+2*(radius-1)+(dark ? 1 : 0).
    /// </summary>
    private readonly byte[] votes;
    /// <summary>
    /// Four counters per column: luma bright, luma dark, blue-chroma bright, blue-chroma dark.
    /// </summary>
    private readonly byte[] ridgeVotes;

    public FilmScratches(int width,int height)
    {
        this.width=width;
        this.height=height;
        // Rounds up, so 50 rows give bands of 24, 24 and 2 rows.
        bands=(height+BandHeight-1)/BandHeight;
        votes=new byte[width*6];
        ridgeVotes=new byte[width*4];
    }
    public Frame NewFrame()
    {
        return new Frame(width,height,bands);
    }

    internal sealed class Frame
    {
        /// <summary>
        /// Four bytes per pixel; bytes 0 to 2 feed luma, and byte 2 is the one set to 255 when
        /// marking.
        /// </summary>
        public readonly byte[] Pixels;
        public readonly byte[] Luma;
        public readonly byte[] BlueChroma;
        /// <summary>
        /// Lines and Ridges hold one value per band and column at band*width+x, and Analyze
        /// rebuilds them.
        /// </summary>
        public readonly sbyte[] Lines;
        public readonly sbyte[] Ridges;
        public long Time;
        public Frame(int width,int height,int bands)
        {
            Luma=new byte[checked(width*height)];
            Pixels=new byte[checked(Luma.Length*4)];
            Lines=new sbyte[width*bands];
            BlueChroma=new byte[Luma.Length];
            Ridges=new sbyte[width*bands];
        }
    }
    /// <summary>
    /// Returns +1 or -1 when span pixels starting at index all stand out from both flanks, or 0
    /// otherwise. The flanks (index-1 and index+span) must agree within 13, and each must match the
    /// next pixel outward. Example: flanks 100 and 105 give bounds 83 and 122, so a run of pixels
    /// at 130 returns +1. Callers keep index-2 and index+span+1 inside the row.
    /// </summary>
    private int Candidate(byte[] luma,int index,int span)
    {
        int a=luma[index-1],b=luma[index+span];
        if(Math.Abs(a-b)>FlankTolerance || Math.Abs(a-luma[index-2])>FlankTolerance || Math.Abs(b-luma[index+span+1])>FlankTolerance) return 0;
        int low=Math.Min(a,b)-MinimumContrast,high=Math.Max(a,b)+MinimumContrast;
        int sign=luma[index]>=high ? 1 : (luma[index]<=low ? -1 : 0);
        for(int i=1;i<span && sign!=0;i++)
            if(sign>0 ? luma[index+i]<high : luma[index+i]>low) return 0;
        return sign;
    }

    public void Analyze(Frame frame,CancellationToken token)
    {
        for(int source=0,target=0;source<frame.Luma.Length;source++,target+=4)
        {
            // The weights 54, 183 and 19 sum to 256, so the shift by 8 gives a weighted average,
            // rounded by the added 128.
            frame.Luma[source]=(byte)((54*frame.Pixels[target+2]+183*frame.Pixels[target+1]+19*frame.Pixels[target]+128)>>8);
            // Half the difference of bytes 0 and 1, centred on 128, stays within 1 to 255, so the
            // cast never wraps.
            frame.BlueChroma[source]=(byte)(128+(frame.Pixels[target]-frame.Pixels[target+1])/2);
        }
        Array.Clear(frame.Lines,0,frame.Lines.Length);
        Array.Clear(frame.Ridges,0,frame.Ridges.Length);
        for(int band=0;band<bands;band++)
        {
            token.ThrowIfCancellationRequested();
            // A full band samples 12 rows and needs 8 votes, since (24+2)/3 is 8.
            int top=band*BandHeight,bottom=Math.Min(height,top+BandHeight),required=Math.Max(5,(bottom-top+2)/3);
            Array.Clear(votes,0,votes.Length);
            Array.Clear(ridgeVotes,0,ridgeVotes.Length);
            for(int y=top;y<bottom;y+=2)
            {
                int row=y*width;
                // The 9-pixel margins let Ridge and RidgeExtent read five pixels on each side and
                // keep the votes at centre±1 in range.
                for(int x=9;x<width-9;x++)
                {
                    AnalyzeRidge(frame.Luma,row,x,12,0);
                    AnalyzeRidge(frame.BlueChroma,row,x,8,2);
                }
                for(int x=2;x<width-4;x++)
                {
                    int i=row+x;
                    // A line's left edge must already jump by the minimum contrast, which skips
                    // most pixels before Candidate runs.
                    if(Math.Abs(frame.Luma[i]-frame.Luma[i-1])<MinimumContrast) continue;
                    for(int radius=1;radius<=3;radius++)
                    {
                        int sign=Candidate(frame.Luma,i,radius);
                        // Only the narrowest matching radius votes for this pixel.
                        if(sign!=0){votes[6*x+2*(radius-1)+(sign>0 ? 0 : 1)]++;break;}
                    }
                }
            }
            // Later slots overwrite earlier ones, so when several pass, the widest radius wins,
            // and dark beats bright at the same radius; slot 3, for example, stores -2.
            for(int x=2;x<width-4;x++)
                for(int i=0;i<6;i++)
                    if(votes[6*x+i]>=required)
                        frame.Lines[band*width+x]=(sbyte)(((i%2==0) ? 1 : -1)*(i/2+1));
            for(int x=9;x<width-9;x++)
            {
                // For a 24-row band this is 5, so at least 6 votes are needed; each sampled row
                // adds one vote to three neighbouring columns.
                int threshold=Math.Max(4,(bottom-top)/4)-1;
                for(int i=0;i<4;i++)
                {
                    int vote=4*x+i,value=ridgeVotes[vote];
                    // A count must be a local maximum across columns (not below the left column,
                    // above the right one). Raising threshold to each accepted count lets a later
                    // slot replace it only with strictly more votes.
                    if(value<=threshold||value<ridgeVotes[vote-4]||value<=ridgeVotes[vote+4])continue;
                    frame.Ridges[band*width+x]=(sbyte)((i%2==0) ? 1+i/2 : -1-i/2);
                    threshold=value;
                }
            }
        }
    }
    private static int Ridge(byte[] channel,int i,int threshold)
    {
        // The pixels five away on each side must agree within twice the threshold. The centre must
        // then beat the brighter one, or undercut the darker one, by the threshold and be the
        // extreme within two pixels. The test is strict only toward the right, so a flat top
        // counts once, at its rightmost pixel.
        int value=channel[i],prev=channel[i-5],next=channel[i+5];
        if(Math.Abs(prev-next)>2*threshold)return 0;
        if(value-Math.Max(prev,next)>=threshold && value>=channel[i-1] && value>channel[i+1] && value>=channel[i-2] && value>=channel[i+2])return 1;
        if(Math.Min(prev,next)-value>=threshold && value<=channel[i-1] && value<channel[i+1] && value<=channel[i-2] && value<=channel[i+2])return -1;
        return 0;
    }
    private void AnalyzeRidge(byte[] channel,int row,int x,int threshold,int vote)
    {
        int i=row+x,sign=Ridge(channel,i,threshold);
        if(sign==0||!RidgeExtent(channel,i,sign,out int lo,out int hi))return;
        // Votes go to the middle of the ridge's extent rather than to the detected pixel, so both
        // sides of a wide ridge vote for one column.
        int center=(lo+hi)/2-row;
        // Dark ridges use the odd slot beside their channel's bright slot.
        if(sign<0)vote++;
        for(int offset=-1;offset<=1;offset++)ridgeVotes[4*(center+offset)+vote]++;
    }
    private bool IsCut(Frame first,Frame second)
    {
        long sum=0,magnitude=0;
        int samples=0,stepX=Math.Max(1,width/48),stepY=Math.Max(1,height/32);
        for(int y=stepY/2;y<height;y+=stepY)
            for(int x=stepX/2;x<width;x+=stepX)
            {
                int i=y*width+x,delta=first.Luma[i]-second.Luma[i];
                magnitude+=Math.Abs(delta);sum+=delta;samples++;
            }
        // The first test catches large changes. The second catches changes whose signs cancel: a
        // uniform brightening by 30 gives magnitude equal to |sum|, so it is no cut.
        return magnitude>43L*samples || magnitude-Math.Abs(sum)>24L*samples;
    }
    private bool BackgroundChanges(Frame before,Frame current,Frame after,int band,int x,int span)
    {
        int top=band*BandHeight,bottom=Math.Min(height,top+BandHeight),changed=0;
        for(int y=top;y<bottom;y+=2)
        {
            // Compares the difference between a pixel left of the line and one right of it across
            // frames; the line itself stays out of the comparison.
            int left=y*width+x-2,right=left+span+3;
            int oldDelta=before.Luma[left]-current.Luma[left]-before.Luma[right]+current.Luma[right];
            int newDelta=after.Luma[left]-current.Luma[left]-after.Luma[right]+current.Luma[right];
            if(Math.Max(Math.Abs(oldDelta),Math.Abs(newDelta))>=4)changed++;
        }
        // A full band needs 3 of its 12 sampled rows to change by at least 4, so a line over
        // static content is never repaired.
        return changed>=Math.Max(2,(bottom-top)/8);
    }
    public int Repair(Frame before,Frame current,Frame after,byte[] output,bool show,CancellationToken token)
    {
        // The output starts as a copy of the current frame, so every early return leaves it
        // unchanged.
        Buffer.BlockCopy(current.Pixels,0,output,0,output.Length);
        if(before==null||after==null||IsCut(before,current)||IsCut(current,after))return 0;
        int pixels=0;
        for(int band=0;band<bands;band++)
        {
            token.ThrowIfCancellationRequested();
            int top=band*BandHeight,bottom=Math.Min(height,top+BandHeight);
            for(int x=2;x<width-4;x++)
            {
                int packed=current.Lines[band*width+x];
                // The same width and polarity must sit at this exact column in both neighbouring
                // frames.
                if(packed==0 || before.Lines[band*width+x]!=packed || after.Lines[band*width+x]!=packed)continue;
                // The line must also continue, with the same sign within one column, into the band
                // above or below.
                bool vertical=Continues(current,band-1,x,(sbyte)packed)||Continues(current,band+1,x,(sbyte)packed);
                int radius=Math.Abs(packed);
                if(!vertical||RepeatedTexture(current,band,x,Math.Sign(packed))|| !BackgroundChanges(before,current,after,band,x,radius))continue;
                for(int y=top;y<bottom;y++)
                {
                    int center=y*width+x;
                    // Every row is rechecked, not only the sampled ones, so rows where the line is
                    // interrupted keep their pixels.
                    if(Candidate(current.Luma,center,radius)!=Math.Sign(packed))continue;
                    for(int offset=0;offset<radius;offset++)
                    {
                        int target=4*(center+offset);
                        for(int channel=0;channel<3;channel++)
                        {
                            int leftValue=current.Pixels[4*(center-1)+channel],rightValue=current.Pixels[4*(center+radius)+channel];
                            // Linear interpolation between the two flank pixels; with radius 2 the
                            // first pixel gets (2L+R+1)/3 and the second (L+2R+1)/3.
                            output[target+channel]=show ? (byte)((channel==2)?255:0) : (byte)((leftValue*(radius-offset)+rightValue*(offset+1)+(radius+1)/2)/(radius+1));
                        }
                        pixels++;
                    }
                }
            }
            for(int x=9;x<width-9;x++)
            {
                sbyte ridge=current.Ridges[band*width+x];
                // A ridge needs a match within two columns in both neighbours and a consistent
                // column over nearby bands. It is rejected next to other lines or ridges, over
                // static background, or when it moves with the picture.
                if(ridge==0 || !Matches(before,band,x,ridge,2) || !Matches(after,band,x,ridge,2)
                    || !Coherent(current,band,x,ridge) || RepeatedTexture(current,band,x,0)
                    || !BackgroundChanges(before,current,after,band,x-4,9)
                    || DriftsAcrossFrames(before,after,band,x,ridge)
                    || FollowsScene(current,before,band,x,ridge) || FollowsScene(current,after,band,x,ridge))continue;
                for(int y=top;y<bottom;y++)pixels+=RepairRidge(current,output,y*width+x,ridge,show);
            }
        }
        return pixels;
    }
    private bool Matches(Frame frame,int band,int x,sbyte ridge,int radius)
    {
        // Bands outside the frame never match.
        if(band<0 || band>=bands)return false;
        for(int offset=-radius;offset<=radius;offset++)if(frame.Ridges[band*width+x+offset]==ridge)return true;
        return false;
    }
    private bool Coherent(Frame frame,int band,int x,sbyte ridge)
    {
        int matches=0;
        // Seven bands are checked, allowing one more column of drift per band of distance, and 5
        // must match; bands beyond the frame edges count as misses.
        for(int offset=-3;offset<=3;offset++)if(Matches(frame,band+offset,x,ridge,Math.Abs(offset)+1))matches++;
        return matches>=5;
    }
    private bool RepeatedTexture(Frame frame,int band,int x,int sign)
    {
        // Counts groups of marked columns within 72 of x, skipping the 7 closest on each side, in
        // this band and its neighbours. A new group starts after a gap of at least 6 columns since
        // the last marked one. Three groups mean repeated texture. With sign 0, any line or ridge
        // marks a column.
        int runs=0,previous=-10;
        for(int column=Math.Max(2,x-72);column<=Math.Min(width-5,x+72);column++)
        {
            if(Math.Abs(column-x)<=7)continue;
            bool marked=false;
            for(int near=Math.Max(0,band-1);near<=Math.Min(bands-1,band+1);near++)
            {
                int i=near*width+column,line=Math.Sign(frame.Lines[i]),peak=Math.Sign(frame.Ridges[i]);
                if((sign==0) ? (line!=0 || peak!=0) : (line==sign || peak==sign)){marked=true;break;}
            }
            if(marked)
            {
                if(column-previous>=6 && ++runs>=3)return true;
                previous=column;
            }
        }
        return false;
    }
    private bool DriftsAcrossFrames(Frame before,Frame after,int band,int x,sbyte ridge)
    {
        int index=band*width+x;
        // A ridge found at the same column in either neighbour is not drifting.
        if(before.Ridges[index]==ridge || after.Ridges[index]==ridge)return false;
        for(int beforeShift=1;beforeShift<=2;beforeShift++)
            for(int afterShift=1;afterShift<=2;afterShift++)
                if((before.Ridges[index-beforeShift]==ridge&&after.Ridges[index+afterShift]==ridge)
                    ||(before.Ridges[index+beforeShift]==ridge&&after.Ridges[index-afterShift]==ridge))return true;
        return false;
    }
    private bool FollowsScene(Frame current,Frame neighbor,int band,int x,sbyte ridge)
    {
        if(neighbor.Ridges[band*width+x]==ridge)return false;
        int top=band*BandHeight,bottom=Math.Min(height,top+BandHeight),left=Math.Max(5,x-22),right=Math.Min(width-6,x+22);
        // Estimates how the surroundings moved horizontally between the frames, then asks whether
        // the ridge moved with them.
        int centered=MotionError(current,neighbor,x,left,right,top,bottom,0),best=centered,bestShift=0;
        for(int shift=-2;shift<=2;shift++)if(shift!=0)
        {
            int error=MotionError(current,neighbor,x,left,right,top,bottom,shift);
            if(error<best){best=error;bestShift=shift;}
        }
        // A shift counts only if it cuts the error below three quarters of the unshifted error
        // (centred 400, best 280 passes) and the neighbour has the ridge at the shifted column.
        return bestShift!=0 && best*4<centered*3 && neighbor.Ridges[band*width+x+bestShift]==ridge;
    }
    private int MotionError(Frame current,Frame neighbor,int x,int left,int right,int first,int last,int shift)
    {
        int error=0;
        for(int y=first;y<last;y+=3)for(int column=left;column<=right;column+=2)
        {
            // Columns within 8 of the ridge are skipped, so the ridge itself does not steer the
            // estimate; rows step by 3 and columns by 2.
            if(Math.Abs(column-x)<=8)continue;
            int i=y*width+column,m=i+shift;
            int currentGradient=current.Luma[i+2]-current.Luma[i-2];
            error+=Math.Abs(currentGradient-neighbor.Luma[m+2]+neighbor.Luma[m-2]);
        }
        return error;
    }
    private static bool RidgeExtent(byte[] channel,int peak,int sign,out int lo,out int hi)
    {
        // The contrast is measured against the less extreme of the two pixels five away; pixels
        // are part of the ridge while they keep a third of it. Example: peak 150 and sides 100 and
        // 110 give contrast 40 and threshold 13, so pixels of 123 or more join.
        int left=peak-5,right=peak+5,farthest=sign>0 ? Math.Max(channel[left],channel[right]) : Math.Min(channel[left],channel[right]);
        int threshold=Math.Max(4,(channel[peak]-farthest)*sign/3);
        lo=hi=peak;
        while(lo>left+1 && (channel[lo-1]-farthest)*sign>=threshold)lo--;
        while(hi<right-1 && (channel[hi+1]-farthest)*sign>=threshold)hi++;
        // The loops cap the extent at 9 pixels; only extents up to 7 pixels wide are accepted.
        return hi-lo<7;
    }
    private int RepairRidge(Frame frame,byte[] output,int index,sbyte polarity,bool show)
    {
        byte[] channel=Math.Abs(polarity)==1 ? frame.Luma : frame.BlueChroma;
        int threshold=Math.Abs(polarity)==1 ? 12 : 8,sign=Math.Sign(polarity);
        // Searches up to three pixels either side for this row's own peak, and takes the first
        // whose extent is centred within one pixel of the column.
        for(int shift=-3;shift<=3;shift++)
        {
            int peak=index+shift;
            if(Ridge(channel,peak,threshold)!=sign)continue;
            int left=peak-5,right=peak+5;
            if(!RidgeExtent(channel,peak,sign,out int lo,out int hi)||Math.Abs((lo+hi)/2-index)>1)continue;
            for(int x=lo;x<=hi;x++)for(int channelNumber=0;channelNumber<3;channelNumber++)
                output[4*x+channelNumber]=show ? (byte)((channelNumber==2)?255:0) : (byte)((frame.Pixels[4*left+channelNumber]*(right-x)+frame.Pixels[4*right+channelNumber]*(x-left)+5)/10);
            return hi-lo+1;
        }
        return 0;
    }
    private bool Continues(Frame frame,int band,int x,sbyte line)
    {
        if(band<0 || band>=bands)return false;
        // Only the sign must match here, so a different width still counts as continuation.
        for(int offset=-1;offset<=1;offset++)if(Math.Sign(frame.Lines[band*width+x+offset])==Math.Sign(line))return true;
        return false;
    }
}
/// <summary>
/// Steps between video frames using frame timestamps read with ffprobe.
/// The most recently probed windows are cached so repeated steps between nearby frames do not probe the file again.
/// </summary>
internal sealed class FrameNavigator
{
    /// <summary>
    /// Start and End are the requested range, not the times of the first and last frames.
    /// </summary>
    private sealed class Window
    {
        public MediaInfo Media;
        public double Start,End;
        public List<VideoFrame> Frames;
    }
    /// <summary>
    /// Newest first, at most four windows across all media.
    /// </summary>
    private readonly List<Window> cache=new List<Window>();
    private readonly object sync=new object();
    private const double Epsilon=0.0000005;

    public VideoFrame Resolve(MediaInfo media,double position,int steps,double start,double end,CancellationToken token)
    {
        if(!media.HasVideo)throw new ArgumentException("This file has no video frames.");
        position=Math.Max(start,Math.Min(end,position));
        lock(sync)
        {
            token.ThrowIfCancellationRequested();
            // Windows match by MediaInfo reference, so an equal but separate MediaInfo object is
            // probed again.
            foreach(Window cached in cache.Where(w=>ReferenceEquals(w.Media,media)).ToList())
            {
                if(Find(cached,position,steps,start,end,out VideoFrame found))return found;
            }
            // At least two seconds on each side, and more for long steps; the margin doubles after
            // each failed probe.
            double margin=Math.Max(2.0,Math.Abs(steps)*media.FrameDuration*2.0);
            while(true)
            {
                double from=Math.Max(0,position-margin), to=Math.Min(media.Duration,position+margin);
                Window window=Probe(media,from,to,token);
                cache.Insert(0,window);
                if(cache.Count>4)cache.RemoveAt(cache.Count-1);
                if(Find(window,position,steps,start,end,out VideoFrame result))return result;
                // A window covering the whole file is final, so the loop cannot run forever.
                if(from==0 && to>=media.Duration)throw new InvalidOperationException("No video frame lies inside this selection. Widen the trim range.");
                margin*=2.0;
            }
        }
    }
    private static bool Find(Window window,double position,int steps,double start,double end,out VideoFrame result)
    {
        result=null;
        // Find returns false whenever frames outside the window could change the answer, and the
        // caller then widens the probe.
        if(position<window.Start-Epsilon || position>window.End+Epsilon)return false;
        var candidates=window.Frames.Where(f=>f.Start>=start-Epsilon && f.Start<end-Epsilon).ToList();
        if(candidates.Count==0)return false;
        // The first frame at or after the position; a position between two frames resolves to the
        // later one. Frames at 0, 0.04 and 0.08 with position 0.04 and steps +1 give 0.08.
        int index=candidates.FindIndex(f=>f.Start>=position-Epsilon);
        if(index<0){
            if(window.End<end-Epsilon)return false;
            index=candidates.Count-1;
        }
        int requested=index+steps;
        if(requested<0 && window.Start>start+Epsilon)return false;
        if(requested>=candidates.Count && window.End<end-Epsilon)return false;
        result=candidates[Math.Max(0,Math.Min(candidates.Count-1,requested))];
        // A last probed frame takes its End from its own duration rather than from a following
        // frame's start, so it is not returned while the file goes on past the window.
        if(result.Start==window.Frames.Last().Start && window.End<window.Media.Duration-Epsilon)return false;
        return true;
    }
    private static Window Probe(MediaInfo media,double start,double end,CancellationToken token)
    {
        var raw=new List<VideoFrame>();
        Tools.Run("ffprobe",new[]{
            "-v","error","-protocol_whitelist","file,pipe","-select_streams",media.VideoIndex.ToString(CultureInfo.InvariantCulture),
            "-read_intervals",Tools.Number(start+media.StartTime)+"%"+Tools.Number(end+media.StartTime),
            "-show_frames","-show_entries","frame=best_effort_timestamp_time,duration_time","-of","compact=p=0:nk=0",media.Path
        },token,line=>{
            double time=double.NaN,duration=0;
            foreach(string part in line.Split('|')){
                if(part.StartsWith("best_effort_timestamp_time=",StringComparison.Ordinal)){
                    // The prefix is 27 characters long, and a value that cannot be parsed discards
                    // the line.
                    if(!double.TryParse(part.Substring(27),NumberStyles.Float,CultureInfo.InvariantCulture,out time))time=double.NaN;
                } else if(part.StartsWith("duration_time=",StringComparison.Ordinal))
                    double.TryParse(part.Substring(14),NumberStyles.Float,CultureInfo.InvariantCulture,out duration);
            }
            // Times become relative to the media start; frames before it, or past the duration by
            // more than 0.01 s, are dropped.
            time-=media.StartTime;
            if(!double.IsNaN(time)&&!double.IsInfinity(time)&&time>=-Epsilon&&time<media.Duration+0.01)
                raw.Add(new VideoFrame{Start=Math.Max(0,time),End=time+(duration>0?duration:media.FrameDuration)});
        },30,null,null);
        // The first frame of each duplicate timestamp is kept, then frames are sorted by time.
        var result=raw.GroupBy(f=>f.Start).Select(g=>g.First()).OrderBy(f=>f.Start).ToList();
        // Each frame ends where the next begins; the last keeps its own end, and all ends are
        // capped at the duration.
        for(int i=0;i<result.Count;i++)result[i].End=Math.Min(media.Duration,i+1<result.Count?result[i+1].Start:result[i].End);
        return new Window{Media=media,Start=start,End=end,Frames=result};
    }
}
/// <summary>
/// Start and End are in seconds from the media start.
/// </summary>
internal sealed class VideoFrame
{
    public double Start,End;
}
}
