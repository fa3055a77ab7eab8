/*
 * Applies an ordered list of adjustments to a raw raster. Samples are unpacked into doubles
 * normalized to 0..1, and each history step before the cursor runs in sequence on that buffer. The
 * result is written back over a copy of the input, so the padding bytes past each row's samples
 * are kept. Cancellation is checked once per row, or every 4096 samples in the flat loops.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
namespace AutoAdvance.Core;
public static class ImageProcessor {
 public const int MaxSamples=16_000_000;
 public static byte[] Process(byte[] original,int width,int height,int stride,string format,ImageHistory history,CancellationToken cancel=default){
  history.Validate(history.ImageId,history.OriginalHash);
  cancel.ThrowIfCancellationRequested();
  int channels=format is"Rgb24"or"Bgr24"?3:format is"Gray8"or"Gray16"?1:throw new NotSupportedException("Adjustments support Gray8, Gray16, RGB24/BGR24 only.");
  int sourceSize=format=="Gray16"?2:1;
  // The stride must fit one row of samples, and the buffer must be exactly height rows of stride
  // bytes.
  if(width<1||height<1||(long)width*channels*sourceSize>stride||(long)height*stride!=original.Length)throw new InvalidDataException("Invalid raster dimensions/stride.");
  // This returns before the sample cap, so a neutral history passes even an oversized frame
  // through.
  if(history.Neutral)return (byte[])original.Clone();
  long samples=(long)width*height*channels;
  if(samples>MaxSamples)throw new NotSupportedException("Filtered frame exceeds 16 million scalar samples. Original remains usable.");
  int n=(int)samples,maxSource=sourceSize==2?65535:255;double[] values=new double[n];
  // Rec. 709 luma weights; for Bgr24 they are reversed because blue comes first.
  double Intensity(int pixel){int v=pixel*channels;return channels==1?values[v]:format=="Rgb24"?.2126*values[v]+.7152*values[v+1]+.0722*values[v+2]:.0722*values[v]+.7152*values[v+1]+.2126*values[v+2];}
  // Gray16 is little-endian: bytes 0x34,0x12 give 4660/65535.
  for(int row=0;row<height;row++){cancel.ThrowIfCancellationRequested();for(int item=0;item<width*channels;item++){int index=row*stride+item*sourceSize;values[row*width*channels+item]=(sourceSize==2?original[index]|original[index+1]<<8:original[index])/(double)maxSource;}}
  // Steps at or past Cursor are skipped. A step value of 50 is one stop, so the gain is 2.
  foreach(var op in history.Steps.Take(history.Cursor)){cancel.ThrowIfCancellationRequested();if(op.Value==0)continue;double ev=op.Value/50.0,gain=Math.Pow(2,ev),pivot=.5;
   // Finds the lower-median luminance as the pivot. It counts pixels per bin, walks to the bin
   // that holds rank (pixels-1)/2, then sorts only that bin's values; with 4 pixels the rank is 1.
   if(op.Kind=="histogram"){int[] bins=new int[maxSource+1];int pixels=width*height;for(int pixel=0;pixel<pixels;pixel++){if((pixel&4095)==0)cancel.ThrowIfCancellationRequested();bins[(int)Math.Floor(Intensity(pixel)*maxSource)]++;}int rank=(pixels-1)/2,bin=0,seen=0;while(seen+bins[bin]<=rank)seen+=bins[bin++];double[] observed=new double[bins[bin]];int at=0;for(int pixel=0;pixel<pixels;pixel++){if((pixel&4095)==0)cancel.ThrowIfCancellationRequested();double current=Intensity(pixel);if((int)Math.Floor(current*maxSource)==bin)observed[at++]=current;}Array.Sort(observed);cancel.ThrowIfCancellationRequested();pivot=observed[rank-seen];}
   if(op.Kind=="sharpness"){
    // Five-tap binomial blur with clamped edges; unsharp masking adds the given percent of the original minus the blur.
    double[] blurred=new double[n];int[] kernel={1,4,6,4,1};
    // The horizontal pass fills blurred and the vertical pass reads it, so they must run in this
    // order.
    for(int y=0;y<height;y++){cancel.ThrowIfCancellationRequested();for(int x=0;x<width;x++)for(int c=0;c<channels;c++){double sum=0;for(int tap=-2;tap<=2;tap++)sum+=kernel[tap+2]*values[(y*width+Math.Clamp(x+tap,0,width-1))*channels+c];blurred[(y*width+x)*channels+c]=sum/16.0;}}
    for(int y=0;y<height;y++){cancel.ThrowIfCancellationRequested();for(int x=0;x<width;x++)for(int c=0;c<channels;c++){double sum=0;for(int tap=-2;tap<=2;tap++)sum+=kernel[tap+2]*blurred[(Math.Clamp(y+tap,0,height-1)*width+x)*channels+c];int i=(y*width+x)*channels+c;values[i]=Math.Clamp(values[i]+op.Value/100.0*(values[i]-sum/16.0),0,1);}}
    continue;
   }
   // Brightness adds Value percent of full scale. Any other kind scales each sample's distance
   // from the pivot, which is 0.5 unless histogram set the median; with gain 2, 0.75 becomes 1.0
   // after clamping.
   for(int i=0;i<n;i++){if((i&4095)==0)cancel.ThrowIfCancellationRequested();values[i]=Math.Clamp(op.Kind=="brightness"?values[i]+op.Value/100.0:pivot+gain*(values[i]-pivot),0,1);}}
  var output=(byte[])original.Clone();
  // Values are rounded half away from zero, and Gray16 is written low byte first.
  for(int row=0;row<height;row++){cancel.ThrowIfCancellationRequested();for(int item=0;item<width*channels;item++){int v=(int)Math.Round(values[row*width*channels+item]*maxSource,MidpointRounding.AwayFromZero),index=row*stride+item*sourceSize;output[index]=(byte)v;if(sourceSize==2)output[index+1]=(byte)(v>>8);}}
  return output;
 }
}
