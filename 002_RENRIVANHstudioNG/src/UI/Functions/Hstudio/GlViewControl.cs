/*
 * Draws an OpenTK scene inside a WinForms control from three GlObject lists: the scene, a 3D
 * overlay drawn with the scene camera, and a 2D overlay drawn with a fixed pixel-aligned
 * orthographic camera, plus a text layer. SetSize sets the GL viewport, caches it in mViewPort and
 * creates the text overlay. Render clears the buffers, then runs SetupPerspective, which also
 * caches the modelview and projection matrices, and SetupLighting, before it draws the layers and
 * swaps. The picking methods read one depth pixel and unproject it with those cached matrices, so
 * they depend on an earlier SetupPerspective. GrabAsImage copies the front buffer into a frozen
 * WPF bitmap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTK;
using OpenTK.Graphics.OpenGL;

using Color = System.Windows.Media.Color;
using Size = System.Drawing.Size;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;

using RENRIVAN.ImageApplications.Utils;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
	/// <summary>
	/// Camera settings read by SetupPerspective: rotations are degrees passed to GL.Rotate, offsets
	/// translate in X and Y, and Zoom is an exponent, so scale = e^Zoom (0 gives 1, about 0.693
	/// gives 2). SetupLighting also reads Xrotation and Yrotation to aim Light1.
	/// </summary>
	public struct RotationOffsetZoom
	{
		public float Xrotation { get; set; }
		public float Yrotation { get; set; }
		public float Zrotation { get; set; }
		public float Xoffset { get; set; }
		public float Yoffset { get; set; }
		public float Zoom { get; set; }
	}

	class GlViewControl : GLControl {

		#region Members

        /// <summary>
        /// Null until the first valid SetSize, and Render skips text while it is null; each resize
        /// replaces it with one sized to the control.
        /// </summary>
        private GlTextureOverlay mTextOverlay;
		/// <summary>
		/// Drawn in this order each frame: scene objects, then glOverlay3DObjects with the same
		/// camera, then glOverlayObjects with the 2D camera.
		/// </summary>
		List<GlObject> glObjects = new List<GlObject> ();
		List<GlObject> glOverlay3DObjects = new List<GlObject> ();
		List<GlObject> glOverlayObjects = new List<GlObject> ();

		/// <summary>
		/// Read back from GL at the end of every SetupPerspective; picking, Project and grid mesh
		/// objects all use these copies.
		/// </summary>
		Matrix4 mSceneModelviewMatrix;
		Matrix4 mSceneProjectionMatrix;
		/// <summary>
		/// Filled only by SetSize; the object-specific GetSceneCoordFromMouse uses it, so it relies
		/// on SetSize having run.
		/// </summary>
		int[] mViewPort = new int[4];

		#endregion



		#region Properties

		public bool Projection3D { get; set; }

		public List<GlObject> Objects
		{
			get { return glObjects; }
		}

        public List<GlObject> OverlayObjects
        {
            get { return glOverlayObjects; }
        }

        public List<GlObject> Overlay3DObjects
        {
            get { return glOverlay3DObjects; }
        }

        public RotationOffsetZoom ViewPerspective { get; set; }

		/// <summary>
		/// Copied onto every displayed object on each Render, and it switches GL lighting on or off
		/// in SetupLighting.
		/// </summary>
		public bool LightningEnabled { get; set; }

        /// <summary>
        /// A null colour zeroes or disables its light channel: Ambient and Diffuse feed Light0,
        /// Specular feeds Light1.
        /// </summary>
        public Color? AmbientLight { get; set; }

        public Color? DiffuseLight { get; set; }

        public Color? SpecularLight { get; set; }

        public Color BackgroundColor { get; set; }

		#endregion



		#region Public members

		public GlViewControl()
		{
			// The context must be current before the state calls below; Lequal lets a fragment at
			// the same depth as an earlier one still pass.
			MakeCurrent();
            BackgroundColor = new Color() { A = 255, R = 0, G = 0, B = 0 };
            GL.Hint(HintTarget.PerspectiveCorrectionHint, HintMode.Nicest);
			GL.ShadeModel(ShadingModel.Smooth);
			GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
			GL.Enable(EnableCap.ScissorTest);
			GL.Enable(EnableCap.DepthTest);
			GL.DepthFunc(DepthFunction.Lequal);
			GL.ClearDepth(1);
			GL.Enable(EnableCap.LineSmooth);
		}

		/// <summary>Sets the viewport, used for OpenGL calculations and sets up the textoverlay object.</summary>
		public void SetSize(int width, int height)
		{
			// Zero or negative sizes are ignored, leaving the previous viewport and text overlay
			// in place.
			if (width > 0 && height > 0)
			{
				this.Width = width;
				this.Height = height;
				this.MakeCurrent();
				GL.Viewport(0, 0, width, height);
				GL.Scissor(0, 0, width, height);
				// Reads back the viewport GL actually stored, so picking uses the same numbers.
				GL.GetInteger(GetPName.Viewport, mViewPort);
                if (mTextOverlay != null)
                {
                    mTextOverlay.Dispose();
                }
                mTextOverlay = new GlTextureOverlay(new Size(width, height));
            }
		}

		public void Render(Action afterSceneAction = null)
		{
			// Nothing is cleared or swapped when the size is zero or when the scene and 2D overlay
			// lists are both empty; 3D overlay objects alone do not trigger drawing.
			if ((this.Width <= 0) || (this.Height <= 0) || ((glObjects.Count + glOverlayObjects.Count) <= 0)) return;

			this.MakeCurrent();

			//Background Color
			GL.ClearColor(new OpenTK.Graphics.Color4(BackgroundColor.R, BackgroundColor.G, BackgroundColor.B, BackgroundColor.A));
			// Perspective must be set before the scene loop so grid mesh objects receive this
			// frame's matrices.
			GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

			//Set up perspective
			SetupPerspective();

			//Setting Light
			SetupLighting();

			//This enables the alpha channel
			GL.Enable(EnableCap.Blend);
			// Standard alpha blending, result = src·a + dst·(1−a); with a = 0.25 a fragment adds
			// 25% of its colour.
			GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);

			//3D scene
			foreach (GlObject obj in glObjects.Where(o => o.Display))
			{
                obj.Lightning = LightningEnabled;
                if (obj.NeedsCalculate)
                {
					// Grid mesh objects get the cached matrices and viewport only when they
					// recalculate, so they keep whatever camera was current at their last
					// Calculate.
					if(obj is GlGridMeshObject)
                    {
                        (obj as GlGridMeshObject).SceneModelviewMatrix = mSceneModelviewMatrix;
                        (obj as GlGridMeshObject).SceneProjectionMatrix = mSceneProjectionMatrix;
                        (obj as GlGridMeshObject).ViewPort = mViewPort;
                    }
                    obj.Calculate();
                }
                obj.Render();
			}

			// The callback runs with the scene camera, lighting and blending still active, after
			// scene objects and before the 3D overlay.
			if (afterSceneAction != null) afterSceneAction();

			// The depth buffer is not cleared first, so 3D overlay geometry is depth-tested
			// against the scene.
			foreach (GlObject obj in glOverlay3DObjects.Where(o => o.Display))
			{
                obj.Lightning = LightningEnabled;
                if (obj.NeedsCalculate) obj.Calculate();
                obj.Render();
			}

			//From here on down...simple colored 2D stuff
			GL.Disable(EnableCap.Lighting);
			GL.Disable(EnableCap.ColorMaterial);
			GL.Disable(EnableCap.Blend);
			SetupOverlayPerspective();

            if (mTextOverlay != null)
            {
                // The text layer is rebuilt each frame from GlTextObject entries; only RGB of each
                // text colour is used, so alpha is dropped.
                mTextOverlay.Clear();

                // The filter keeps only GlTextObject entries, which makes the typed foreach cast
                // hold.
                foreach (GlTextObject obj in glOverlayObjects.Where(o => o.Display && ((o as GlTextObject) != null)))
                {
                    foreach (GlUtils.TextObject text in obj.textList)
                    {
                        mTextOverlay.AddText(text.text,
                            new System.Drawing.PointF(text.xPos, text.yPos),
                            new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(text.color.R, text.color.G, text.color.B)));
                    }
                }
                mTextOverlay.Update();
                mTextOverlay.Render();
            }

            // Every displayed overlay object is also rendered, including the GlTextObjects used
            // for text above.
            foreach (GlObject obj in glOverlayObjects.Where(o => o.Display))
            {
                obj.Lightning = LightningEnabled;
                if (obj.NeedsCalculate) obj.Calculate();
                obj.Render();
            }

            GL.Flush();
			// Presents the back buffer; GrabAsImage reads the front buffer, so it sees the frame
			// swapped here.
			this.SwapBuffers();
		}

		/// <summary>Retrieves an image from the GL viewport.</summary>
		public System.Windows.Media.Imaging.BitmapSource GrabAsImage()
		{
			this.MakeCurrent();
			GL.ReadBuffer(ReadBufferMode.Front);
			System.Windows.Media.Imaging.WriteableBitmap bitmap = new System.Windows.Media.Imaging.WriteableBitmap
				(this.Width, this.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
			bitmap.Lock();

			IntPtr glBitmapData = bitmap.BackBuffer;
			// In opengl the origin (0, 0) is in the lower left corner, in WPF it is in the upper left.
			// Therefore if the bitmap is flipped on the x axis, we need to flip the image
			// data by ourselfes.
			if (bitmap.BackBufferStride == this.Width * 4)
			{
                GL.ReadPixels(0, 0, Width, Height, PixelFormat.Bgra, PixelType.UnsignedByte, glBitmapData);
				GraphicsTools.Flip32BitMatrix(glBitmapData, Width, Width, Height, true);
			}
			else
			{
				// Otherwise bitmap row i receives GL row Height−i−1, which flips during the read,
				// and the pointer advances by stride to skip row padding.
				for (int i = 0; i < this.Height; i++)
				{
					GL.ReadPixels(0, (this.Height - i - 1), this.Width, 1, PixelFormat.Bgra,
                        PixelType.UnsignedByte, glBitmapData);
					glBitmapData += bitmap.BackBufferStride;
				}
			}
			bitmap.AddDirtyRect(new System.Windows.Int32Rect(0, 0, (int)bitmap.Width, (int)bitmap.Height));
			bitmap.Unlock();
			// Freezing makes the bitmap read-only so WPF can share it across threads.
			bitmap.Freeze();

			return bitmap;
		}

		/// <summary>Returns a Point instance that corresponds to mouse position in scene coordinates.</summary>
		public bool GetSceneCoordFromMouse(int mouseX, int mouseY, out Point3D p)
		{
			// Uses the live GL viewport and whatever depth is already in the buffer, without
			// drawing anything.
			int[] viewport = new int[4];
			GL.GetInteger(GetPName.Viewport, viewport);
			float[] zPosBuffer = new float[1];
			// Window y grows downward and GL y grows upward; with viewport height 600, mouseY 10
			// reads GL row 590.
			GL.ReadPixels(mouseX, viewport[3] - mouseY, 1, 1, PixelFormat.DepthComponent, PixelType.Float, zPosBuffer);

			p.X = 0;
			p.Y = 0;
			p.Z = 0;
			// Depth 1 is the cleared background and 0 the near limit, so either means no surface;
			// p is left at the origin.
			if (zPosBuffer[0] <= 0 || zPosBuffer[0] >= 1) return false;

			Vector4 scenePoint = UnProject(new Vector3((float)mouseX, (float)(viewport[3] - mouseY), zPosBuffer[0]),
				mSceneModelviewMatrix, mSceneProjectionMatrix, viewport);
            p.X = scenePoint.X;
			p.Y = scenePoint.Y;
			p.Z = scenePoint.Z;

			return true;
		}

		/// <summary>Returns a Point instance that corresponds to mouse position in scene coordinates.</summary>
		public bool GetSceneCoordFromMouse(int mouseX, int mouseY, GlObject obj, out Point3D p)
		{
			// Clears only depth and draws just obj, without swapping, so the depth read belongs to
			// obj alone; the colour buffer is not cleared.
			this.MakeCurrent();
			GL.Clear(ClearBufferMask.DepthBufferBit);
			SetupPerspective();

            if (obj.NeedsCalculate)
            {
                obj.Calculate();
            }

            obj.Render();

			float[] zPosBuffer = new float[1];
			GL.ReadPixels(mouseX, mViewPort[3] - mouseY, 1, 1, PixelFormat.DepthComponent, PixelType.Float, zPosBuffer);

			p.X = 0;
			p.Y = 0;
			p.Z = 0;
			if (zPosBuffer[0] <= 0 || zPosBuffer[0] >= 1)
			{
				return false;
			}

			Vector4 scenePoint = UnProject(new Vector3((float)mouseX, (float)(mViewPort[3] - mouseY), zPosBuffer[0]),
				mSceneModelviewMatrix, mSceneProjectionMatrix, mViewPort);
			p.X = scenePoint.X;
			p.Y = scenePoint.Y;
			p.Z = scenePoint.Z;

			return true;
		}

		/// <summary>Converts an instance of Matrix (OpenTK) into a Float[] array.</summary>
		public float[] MatToFloat(Matrix4 m)
		{
			// Row-major order: M11 to M14, then the second row, and so on.
			return new float[] { m.M11, m.M12, m.M13, m.M14,
				m.M21, m.M22, m.M23, m.M24,
				m.M31, m.M32, m.M33, m.M34,
				m.M41, m.M42, m.M43, m.M44 };
		}

		/// <summary>Used for debugging,
		/// prints the x and y values of the four corners of this model onto the console output</summary>
		public void ProbeArea()
		{
            int[] viewport = new int[4];
            GL.GetInteger(GetPName.Viewport, viewport);
            // Projects the four corners of the ±500 square on the y = 0 plane to window
            // coordinates.
            Console.WriteLine(Project(new Vector4(-500, 0, -500, 1), mSceneProjectionMatrix, mSceneModelviewMatrix, viewport));
			Console.WriteLine(Project(new Vector4(500, 0, -500, 1), mSceneProjectionMatrix, mSceneModelviewMatrix, viewport));
			Console.WriteLine(Project(new Vector4(-500, 0, 500, 1), mSceneProjectionMatrix, mSceneModelviewMatrix, viewport));
			Console.WriteLine(Project(new Vector4(500, 0, 500, 1), mSceneProjectionMatrix, mSceneModelviewMatrix, viewport));
		}

		/// <summary>
		/// Treats m as row-major and v as a column vector, giving m·v.
		/// </summary>
		public Vector4 Mult(Matrix4 m, Vector4 v)
		{
			Vector4 result = new Vector4();
			result.X = m.M11 * v.X + m.M12 * v.Y + m.M13 * v.Z + m.M14 * v.W;
			result.Y = m.M21 * v.X + m.M22 * v.Y + m.M23 * v.Z + m.M24 * v.W;
			result.Z = m.M31 * v.X + m.M32 * v.Y + m.M33 * v.Z + m.M34 * v.W;
			result.W = m.M41 * v.X + m.M42 * v.Y + m.M43 * v.Z + m.M44 * v.W;
			return result;
		}

		private Vector3 Project(Vector4 scene, Matrix4 projection, Matrix4 modelview, int[] viewPort)
		{
			// The matrices are transposed so Mult can apply them to a column vector; after the
			// divide by W, NDC −1..1 maps to the viewport, e.g. width 800 and NDC x 0 give 400,
			// and depth maps to 0..1.
			projection.Transpose();
			modelview.Transpose();
			Matrix4 mvp = Matrix4.Mult(projection, modelview);
			Vector4 vec = Mult(mvp, scene);
			vec = Vector4.Divide(vec, vec.W);

			return new Vector3
			{
				X = viewPort[0] + viewPort[2] * (vec.X + 1) / 2,
				Y = viewPort[1] + viewPort[3] * (vec.Y + 1) / 2,
				Z = (vec.Z + 1) / 2
			};
		}

		private Vector4 UnProject(Vector3 screen, Matrix4 modelView, Matrix4 projection, int[] viewPort)
		{
			Vector4 vec = new Vector4();
			// Window to NDC: x 400 in an 800-wide viewport gives 0, and depth 0.5 gives 0.
			vec.X = ((screen.X - viewPort[0]) / viewPort[2]) * 2 - 1;
			vec.Y = ((screen.Y - viewPort[1]) / viewPort[3]) * 2 - 1;
			vec.Z = screen.Z * 2 - 1;
			vec.W = 1;

			// In OpenTK's row-vector convention a point is transformed by modelView then
			// projection, so the inverse of that product maps NDC back to scene space; dividing by
			// W undoes the perspective.
			Matrix4 modelProj = Matrix4.Invert(Matrix4.Mult(modelView, projection));
			vec = Vector4.Transform(vec, modelProj);

			return Vector4.Divide(vec, vec.W);
		}

		private void SetupPerspective()
		{
			// 45/360·π is 22.5°, half of the 45° field of view. With Height 600, nearPlane =
			// 300/tan 22.5° ≈ 724, the distance at which the visible height is exactly 600 units,
			// so one unit is about one pixel at zoom 0.
			double nearPlane = (Height * 0.5) / Math.Tan((45.0 / 360 * Math.PI));

			if (Projection3D)
			{
				Matrix4 projection = Matrix4.CreatePerspectiveFieldOfView((float)(Math.PI / 4.0), (float)Width / (float)Height, 100.0f, 6000.0f);
				GL.MatrixMode(MatrixMode.Projection);
				GL.LoadMatrix(ref projection);
				GL.MatrixMode(MatrixMode.Modelview);
				GL.LoadIdentity();

				// GL post-multiplies, so vertices are scaled first, then rotated about Z, Y and X,
				// then translated.
				GL.Translate(ViewPerspective.Xoffset, ViewPerspective.Yoffset, -nearPlane);
				GL.Rotate(ViewPerspective.Xrotation, 1, 0, 0);
				GL.Rotate(ViewPerspective.Yrotation, 0, 1, 0);
				GL.Rotate(ViewPerspective.Zrotation, 0, 0, 1);

				float factor = (float)Math.Exp(ViewPerspective.Zoom);
				GL.Scale(factor, factor, factor);
			}
			else
			{
				// Width×height units with the origin at the centre, so one unit is one pixel at
				// zoom 0. The fixed 90° X rotation maps scene Y to the viewer axis, showing the XZ
				// plane face-on; the zero rotations have no effect.
				Matrix4 projection = Matrix4.CreateOrthographic(Width, Height, 100.0f, 6000.0f);
				GL.MatrixMode(MatrixMode.Projection);
				GL.LoadMatrix(ref projection);
				GL.MatrixMode(MatrixMode.Modelview);
				GL.LoadIdentity();

				GL.Translate(ViewPerspective.Xoffset, ViewPerspective.Yoffset, -nearPlane);
				GL.Rotate(90, 1, 0, 0);
				GL.Rotate(0, 0, 1, 0);
				GL.Rotate(0, 0, 0, 1);

				float factor = (float)Math.Exp(ViewPerspective.Zoom);
				GL.Scale(factor, factor, factor);
			}

			// Captured after all camera transforms and before any object transforms.
			GL.GetFloat(GetPName.ModelviewMatrix, out mSceneModelviewMatrix);
			GL.GetFloat(GetPName.ProjectionMatrix, out mSceneProjectionMatrix);
		}

		private void SetupOverlayPerspective()
		{
			// Origin at the control centre, one unit per pixel; the −100 shift puts local z = 0 on
			// the near plane, so geometry with z above 0 is clipped.
			Matrix4 projection = Matrix4.CreateOrthographic(Width, Height, 100.0f, 6000.0f);
			GL.MatrixMode(MatrixMode.Projection);
			GL.LoadMatrix(ref projection);
			GL.MatrixMode(MatrixMode.Modelview);
			GL.LoadIdentity();
			GL.Translate(0, 0, -100);
			GL.Rotate(0, 1, 0, 0);
			GL.Rotate(0, 0, 1, 0);
			GL.Rotate(0, 0, 0, 1);
			GL.Scale(1, 1, 1);
		}

		private void SetupLighting()
		{
            if (LightningEnabled)
            {
                GL.Enable(EnableCap.Lighting);
                GL.Enable(EnableCap.Normalize);

                float[] lightModelAmbient = new float[4];
                // The global ambient term is zeroed, so only the per-light ambient values light
                // the scene.
                GL.LightModel(LightModelParameter.LightModelAmbient, lightModelAmbient);

                // Light0 is on when ambient or diffuse is set; the missing one is zeroed, and its
                // specular is always zeroed.
                if (AmbientLight.HasValue || DiffuseLight.HasValue)
                {
                    float[] zeros = new float[4];
                    if (AmbientLight.HasValue)
                    {
                        var color = AmbientLight.Value;
                        float[] lightAmbient = new float[] { color.ScR, color.ScG, color.ScB, color.ScA };
                        GL.Light(LightName.Light0, LightParameter.Ambient, lightAmbient);
                    }
                    else
                    {
                        GL.Light(LightName.Light0, LightParameter.Ambient, zeros);
                    }

                    if (DiffuseLight.HasValue)
                    {
                        var color = DiffuseLight.Value;
                        float[] lightDiffuse = new float[] { color.ScR, color.ScG, color.ScB, color.ScA };
                        GL.Light(LightName.Light0, LightParameter.Diffuse, lightDiffuse);
                    }
                    else
                    {
                        GL.Light(LightName.Light0, LightParameter.Diffuse, zeros);
                    }
                    GL.Light(LightName.Light0, LightParameter.Specular, zeros);
                    // W = 0 makes this a directional light from +Y. GL transforms it by the
                    // current modelview, which still holds the scene camera, so the light turns
                    // with the view.
                    float[] position = new float[] { 0, 1, 0, 0 };
                    GL.Light(LightName.Light0, LightParameter.Position, position);
                    GL.Enable(EnableCap.Light0);
                }
                else
                {
                    GL.Disable(EnableCap.Light0);
                }

                if (SpecularLight.HasValue)
                {
                    float[] zeros = new float[4];
                    GL.Light(LightName.Light1, LightParameter.Ambient, zeros);
                    GL.Light(LightName.Light1, LightParameter.Diffuse, zeros);
                    var color = SpecularLight.Value;
                    float[] lightSpecular = new float[] { color.ScR, color.ScG, color.ScB, color.ScA };
                    GL.Light(LightName.Light1, LightParameter.Specular, lightSpecular);

                    // The orthographic view uses the fixed 90° tilt. Rotations 0,0 give (0,0,−1)
                    // and Xrotation 90 gives (0,1,0); Zrotation is not used.
                    float xRotation = Projection3D ? ViewPerspective.Xrotation : 90f;
                    float yRotation = Projection3D ? ViewPerspective.Yrotation : 0f;
                    double cosX = Math.Cos(xRotation * System.Math.PI / 180);
                    double sinX = Math.Sin(xRotation * System.Math.PI / 180);
                    double cosY = Math.Cos(yRotation * System.Math.PI / 180);
                    double sinY = Math.Sin(yRotation * System.Math.PI / 180);
                    double x = cosX * sinY;
                    double z = cosX * cosY;
                    double y = sinX;
                    float[] position = new float[] { (float)x, (float)y, (float)-z, 0 };
                    GL.Light(LightName.Light1, LightParameter.Position, position);
                    GL.Enable(EnableCap.Light1);
                }
                else
                {
                    GL.Disable(EnableCap.Light1);
                }

                // Vertex colours drive ambient and diffuse reflectance, while white material
                // specular with shininess 20 lets highlights take Light1's colour.
                GL.ColorMaterial(MaterialFace.FrontAndBack, ColorMaterialParameter.AmbientAndDiffuse);
                GL.Enable(EnableCap.ColorMaterial);

                float[] materialEmission = new float[4];
                float[] materialSpecular = new float[] { 1, 1, 1, 1 };
                float[] materialShines = new float[] { 20 };
                GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Emission, materialEmission);
                GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Specular, materialSpecular);
                GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Shininess, materialShines);
            }
            else
            {
                // Clears the states enabled above so unlit frames ignore normals and colour
                // material.
                GL.Disable(EnableCap.ColorMaterial);
                GL.Disable(EnableCap.Normalize);
                GL.Disable(EnableCap.Lighting);
            }
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            base.OnPaint(e);
            // Every WinForms repaint redraws the full frame.
            Render();
        }

		#endregion
	}
}
