/*
 * Draws the gold frame texture procedurally as a 192×192 array of packed colours, supersampling
 * each pixel 2×2. Coordinates are folded onto the nearest edges, so all four corners come out
 * mirrored, and pixels more than 34 in from every edge stay transparent.
 */
using System;

namespace BrigadeDps.Earlier;

// Straight interior segments stretch, while 48x48 pixel corners remain undistorted.
public static class FrameArtwork
{
    public const int Size=192,Slice=48;
    public static uint[] CreatePixels()
    {
        var pixels=new uint[Size*Size];
        for(int y=0;y<Size;y++)for(int x=0;x<Size;x++)
        {
            double blue=0,green=0,red=0,alpha=0;
            for(int sy=0;sy<2;sy++)for(int sx=0;sx<2;sx++)
            {
                double r=Math.Min(x+(sx+.5)/2,Size-x-(sx+.5)/2), c=Math.Min(y+(sy+.5)/2,Size-y-(sy+.5)/2);
                // The body sits 2 pixels in from each edge and is cut by a 45° chamfer along
                // r+c=13 (.7071 is 1/√2). Negative values fall outside it.
                double distance=Math.Min(Math.Min(r-2,c-2),(r+c-13)*.7071);
                if((r>35&&r<42&&c<6)||(c>35&&c<42&&r<6))distance-=3; // two flanking teeth per side
                if(distance<0||Math.Min(r,c)>34)continue;
                double gold=distance<3?.16:distance<8?.27:.19;
                if(r+c<26&&distance>3&&distance<7)gold=.34;
                if(r>38&&r<43&&c>26||c>38&&c<43&&r>26)gold*=.7;
                // rim is the distance to the nearest engraved line, a radius-7 ring plus straight
                // strokes. inside pulls the colour toward near-white within 1.25 px of that line.
                double rim=Math.Abs(Math.Sqrt((r-22)*(r-22)+(c-22)*(c-22))-7);
                if(r>=30)rim=Math.Min(rim,Math.Min(Math.Abs(c-14),Math.Abs(c-23)));
                if(c>=30)rim=Math.Min(rim,Math.Min(Math.Abs(r-14),Math.Abs(r-23)));
                rim=Math.Min(rim,Segment(r,c,22,15,34,14)); rim=Math.Min(rim,Segment(r,c,15,22,14,34));
                rim=Math.Min(rim,Segment(r,c,29,22,34,23)); rim=Math.Min(rim,Segment(r,c,22,29,23,34));
                rim=Math.Min(rim,Segment(r,c,9,22,10,10)); rim=Math.Min(rim,Segment(r,c,10,10,22,9)); rim=Math.Min(rim,Segment(r,c,10,17,17,10));
                rim=Math.Min(rim,Segment(r,c,30,34,34,30)); rim=Math.Min(rim,Segment(r,c,34,30,34,34)); rim=Math.Min(rim,Segment(r,c,34,34,30,34));
                double highlight=.30*Math.Exp(-rim*rim/7);
                double inside=Math.Clamp(1.25-rim,0,1);
                blue+=Math.Min(1,(gold+highlight)*(1-inside)+.98*inside);
                green+=Math.Min(1,(gold*.97+highlight)*(1-inside)+.98*inside);
                red+=Math.Min(1,(gold*1.13+highlight)*(1-inside)+1.0*inside);
                alpha++;
            }
            if(alpha==0)continue;
            // Alpha is coverage, so 3 of 4 samples gives round(191.25)=191. Colour averages only
            // the covered samples, with red in the low byte.
            pixels[y*Size+x]=((uint)Math.Round(alpha/4*255)<<24)|((uint)Math.Round(blue/alpha*255)<<16)|((uint)Math.Round(green/alpha*255)<<8)|(uint)Math.Round(red/alpha*255);
        }
        return pixels;
    }
    static double Segment(double x,double y,double ax,double ay,double bx,double by)
    {
        double dx=bx-ax,dy=by-ay;
        // Clamping t keeps the nearest point on segment ab. a must differ from b, as it does in
        // every call above.
        double t=Math.Clamp(((x-ax)*dx+(y-ay)*dy)/(dx*dx+dy*dy),0,1);
        dx=x-ax-t*dx;dy=y-ay-t*dy;
        return Math.Sqrt(dx*dx+dy*dy);
    }
}
