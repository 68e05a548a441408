/*
 * Keeps a list of positioned, colored text labels for a GL scene. AddText appends one label,
 * SetTextBlock replaces the list with a stacked block of lines, and Reset empties it. Render draws
 * nothing, so the labels reach the screen only through code that reads the public textList.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using RENRIVAN.ImageProcessing.OpenGL;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio {
    class GlTextObject : GlObject {
        public List<GlUtils.TextObject> textList = new List<GlUtils.TextObject>();

        public GlTextObject() {}

        public void AddText(String textPar, float xPosPar, float yPosPar, float zPosPar, Color colorPar) {
            GlUtils.TextObject newText = new GlUtils.TextObject();
            newText.text = textPar;
            newText.color = colorPar;
            newText.xPos = xPosPar;
            newText.yPos = yPosPar;
            newText.zPos = zPosPar;
            textList.Add(newText);
        }

        public void SetTextBlock(List<String> stringList, float xPosPar, float topYPos, float zPosPar, float dpiScale) {
            // Line height scaled for DPI and truncated; a scale of 1.5 gives 28.
            int fontsize = (int)(19 * dpiScale);
            // Cleared before the null check, so a null list leaves no labels.
            textList.Clear();

            if (stringList==null)
                return;

            for (int i = 0; i < stringList.Count; i++) {
                string currentLine = stringList[i];
                int strPos = currentLine.IndexOf("[:]");
                // A "[:]" marker after at least one character splits the line into a blue label
                // ending in a colon and a light green value shifted 65*dpiScale right; a line
                // starting with the marker is shown whole, marker included.
                if (strPos>0) {
                    GlUtils.TextObject newText = new GlUtils.TextObject();
                    newText.text = (currentLine.Substring(0,strPos)+":");
                    newText.color = Colors.Blue;
                    newText.xPos = xPosPar;
                    newText.yPos = topYPos;
                    newText.zPos = zPosPar;
                    textList.Add(newText);

                    newText = new GlUtils.TextObject();
                    newText.text = currentLine.Substring(strPos+3);
                    newText.color = Colors.LightGreen;
                    newText.xPos = xPosPar + 65 * dpiScale;
                    newText.yPos = topYPos;
                    newText.zPos = zPosPar;
                    textList.Add(newText);
                }
                else {
                    GlUtils.TextObject newText = new GlUtils.TextObject();
                    newText.text = currentLine;
                    newText.color = Colors.LightGreen;
                    newText.xPos = xPosPar;
                    newText.yPos = topYPos;
                    newText.zPos = zPosPar;
                    textList.Add(newText);
                }
                // Each line moves the next one down by the line height, and an empty line by half
                // of it with integer division: 28 becomes 14.
                topYPos -= stringList[i].Length == 0 ? fontsize / 2 : fontsize;
            }
        }

        public void Reset() {
            textList.Clear();
        }

        public override void Render() {
            
        }

    }
}
