/*
 * Places a hover card inside a panel, and adds break points to long text runs so card text can
 * wrap; both methods are pure functions.
 */
using System;
using System.Text;
namespace ModConfigEnhance.Overview {
    internal static class DependencyCardGeometry {
        internal readonly struct Box {internal readonly float X,Y,Width,Height;internal Box(float x,float y,float width,float height){X=x;Y=y;Width=width;Height=height;}}
        static float Clamp(float v,float min,float max)=>Math.Max(min,Math.Min(max,v));
        // Top-left mouse coordinates. The preferred size remains the maximum; only edge pressure shrinks it.
        internal static Box Position(float left,float top,float width,float height,float pointerX,float pointerY,float wantedWidth,float wantedHeight){
            // The margin is a quarter of the smaller side, capped at 8: a 1000×600 panel gets 8, a
            // 20×20 panel gets 5.
            float margin=Math.Min(8f,Math.Max(0f,Math.Min(width,height)/4f));
            float cardWidth=Clamp(wantedWidth,0f,Math.Max(0f,width-2f*margin));
            float cardHeight=Clamp(wantedHeight,0f,Math.Max(0f,height-2f*margin));
            // The card sits 18 right of the pointer and flips to 12 left of it when it would cross
            // the right margin: pointer 800 and card 300 in a 1000-wide panel give 818,
            // overflowing 992, so x becomes 488.
            float x=pointerX+18f;if(x+cardWidth>left+width-margin)x=pointerX-cardWidth-12f;
            return new Box(Clamp(x,left+margin,left+width-margin-cardWidth),Clamp(pointerY+18f,top+margin,top+height-margin-cardHeight),cardWidth,cardHeight);
        }
        // Inserts a zero-width space into long unbroken runs, skipping rich-text tags and entities.
        internal static string WrapTokens(string text){
            var sb=new StringBuilder(text.Length);int run=0;bool inTag=false,inEntity=false;
            foreach(char ch in text){
                if(ch=='<'){inTag=true;run=0;}
                if(!inTag&&ch=='&')inEntity=true;
                if(inEntity&&ch!=';'&&ch!='&'&&ch!='#'&&!char.IsLetterOrDigit(ch))inEntity=false;
                sb.Append(ch);
                // Tag and entity characters never count toward the run; a break comes after 16
                // characters, postponed past a high surrogate so a pair is not split.
                if(inTag){if(ch=='>')inTag=false;}
                else if(inEntity){if(ch==';')inEntity=false;}
                else if(char.IsWhiteSpace(ch))run=0;
                else if(++run>=16&&!char.IsHighSurrogate(ch)){sb.Append('\u200B');run=0;}
            }
            return sb.ToString();
        }
    }
}
