/*
 * Renders a puzzle board as one generated UI mesh and turns taps into arrow indices. Configure
 * builds the per-level state: an occupancy grid, per-arrow effect timestamps and a content centre.
 * EnsurePaths caches an ArrowMotionPath for each arrow and rebuilds them when the rect size
 * changes. AnimateExit and Flash only record times and distances; OnPopulateMesh reads them
 * against Now to draw the grid dots, slides, bumps, fragments and tutorial emphasis, and Update
 * dirties the mesh every frame in play mode so these animate. ArrowMotionPath supplies arc-length
 * sampling and easing, and ButtonDepth is an independent press-depth effect for buttons.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DiamondArrow
{
	/// <summary>The puzzle board: tappable neon pill arrows with snake-turn body art,
	/// animated glowing exits for removed arrows, and red bounce+flash for blocked ones.</summary>
	[RequireComponent(typeof(CanvasRenderer))]
	public sealed class ArrowBoard : MaskableGraphic, IPointerClickHandler
	{
		public LevelData level;
		public GameSession session;
		/// <summary>
		/// Receives the index of the live arrow whose body lies nearest a tap, but only when that
		/// distance is under 0.34 of a cell.
		/// </summary>
		public System.Action<int> clicked;
		/// <summary>
		/// -1 means none; Flash sets blocked and blocker, and highlight is only drawn while Now is
		/// before highlightUntil.
		/// </summary>
		public int highlight = -1, blocked = -1, blocker = -1;
		/// <summary>
		/// Tutorial arrow: drawn larger and in amber while every other arrow is dimmed.
		/// </summary>
		public int TutorialArrow { get; set; } = -1;
		/// <summary>
		/// Absolute times on the Now clock.
		/// </summary>
		public float highlightUntil, flashUntil;
		public bool interactive;
		/// <summary>
		/// Any value of zero or more freezes the clock at that time, so a board can be rendered at
		/// a chosen moment of its animations.
		/// </summary>
		public float PreviewTime=-1;
		/// <summary>
		/// Grid coordinate that maps to the rect centre in Point.
		/// </summary>
		Vector2 contentCenter;
		// Cached per board: path, prefix lengths and a grid snapshot (removed/live arrow).
		Vector2 cachedSize;
		/// <summary>
		/// Time of the last Configure, used for the staggered fade-in and the tutorial pulse phase.
		/// </summary>
		float enteredAt;
		/// <summary>
		/// Pixel size of one cell: the shorter rect side minus a 44 px margin, divided by the grid
		/// size, e.g. a 600 px side with size 8 gives 69.5.
		/// </summary>
		float step;
		ArrowMotionPath[] paths;
		/// <summary>
		/// Start at -999 so no bump or hit tint shows until Flash sets them.
		/// </summary>
		float[] bumpedAt, hitAt, bumpDistance;
		/// <summary>
		/// Arrow index per cell, or -1 for empty; where two arrows share a cell, the later index
		/// wins.
		/// </summary>
		int[,] occupants;
		/// <summary>
		/// Reused buffers, so no new lists are allocated per frame; DrawGlint also reuses
		/// highlightLine.
		/// </summary>
		readonly List<Vector2> moving=new(90);
		readonly List<Vector2> highlightLine=new(90);
		struct Exit{public float started,duration,distance;public bool smash;}
		/// <summary>
		/// Entries are only dropped by Configure, so a finished exit stays here and keeps its arrow
		/// drawn at the end of its slide or fade.
		/// </summary>
		readonly Dictionary<int,Exit> exits=new();
		/// <summary>True while an exit or removal flourish is still animating.</summary>
		public bool HasActiveExits
		{
			get
			{
				foreach (var e in exits.Values) if (Now-e.started<e.duration) return true;
				return false;
			}
		}
		float Now => PreviewTime>=0? PreviewTime : Time.unscaledTime;
		/// <summary>
		/// Covers a board enabled with a level already assigned but never configured.
		/// </summary>
		protected override void OnEnable() { base.OnEnable(); if (level!=null && occupants==null) Configure(level, session); }
		public void Configure(LevelData data, GameSession run=null)
		{
			TutorialArrow=-1; level=data;session=run;exits.Clear();paths=null;
			// Without a session the board is a non-clickable preview, centred on its drawn content
			// rather than on the grid.
			raycastTarget=run!=null;interactive=run!=null;
			// Grid middle, e.g. size 5 gives (2,2).
			enteredAt=Now; contentCenter=(data.size-1)*0.5f*Vector2.one;
			if (run==null)
			{
				// The bounds also take in a point 0.22 cell past each head, so the arrowhead is
				// centred too; this needs every arrow to have at least two cells.
				Vector2 min=new Vector2(float.MaxValue,float.MaxValue),max=new Vector2(float.MinValue,float.MinValue);
				foreach (var a in data.arrows)
				{
					foreach (var c in a.cells) { var p=new Vector2(c.x,c.y); min=Vector2.Min(min,p); max=Vector2.Max(max,p); }
					var head=a.cells[a.cells.Length-1];var neck=a.cells[a.cells.Length-2];var exit=new Vector2(head.x,head.y)+new Vector2(head.x-neck.x,head.y-neck.y)*.22f;
					min=Vector2.Min(min,exit);max=Vector2.Max(max,exit);
				}
				contentCenter=(min+max)*.5f;
			}
			bumpedAt=new float[data.arrows.Length];hitAt=new float[data.arrows.Length];bumpDistance=new float[data.arrows.Length];
			occupants=new int[data.size,data.size];
			for (int y=0;y<data.size;y++)for (int x=0;x<data.size;x++) occupants[x,y]=-1;
			for (int i=0;i<data.arrows.Length;i++) { bumpedAt[i]=hitAt[i]=-999; foreach (var c in data.arrows[i].cells) occupants[c.x,c.y]=i; }
			EnsurePaths(); SetVerticesDirty();
		}
		void EnsurePaths()
		{
			if (level==null) return;
			var size=rectTransform.rect.size;
			if (paths!=null && cachedSize==size) return;
			// The paths hold pixel positions from Point, so a resize must rebuild them.
			cachedSize=size; step=(Mathf.Min(size.x,size.y)-44)/level.size;
			paths=new ArrowMotionPath[level.arrows.Length];
			for (int i=0;i<paths.Length;i++) paths[i]=new ArrowMotionPath(RoundedPath(level.arrows[i]));
		}
		/// <summary>
		/// Starts the exit animation of an arrow and returns its duration.
		/// </summary>
		public float AnimateExit(int index,bool smash)
		{
			// Body length plus the run from head to rect edge plus one cell, so at the end of the
			// slide the tail is one cell past the edge.
			EnsurePaths(); float distance=paths[index].Length+DistanceToEdge(paths[index].Points[paths[index].Points.Length-1],paths[index].Direction)+step;
			// Smashed arrows use a fixed duration; others scale with their travel distance.
			float duration = smash ? .52f : Mathf.Clamp(distance/1500f,.48f,.92f);
			exits[index]=new Exit{started=Now,duration=duration,distance=distance,smash=smash};SetVerticesDirty();return duration;
		}
		float DistanceToEdge(Vector2 p,Vector2 d)
		{
			var size=rectTransform.rect;
			// Picks the dominant axis; any direction not clearly right, left or up is measured
			// downward.
			if (d.x>.5) return size.xMax-p.x;if (d.x<-.5) return p.x-size.xMin;
			if (d.y>.5) return size.yMax-p.y;return p.y-size.yMin;
		}
		public void Flash(int index,int other)
		{
			EnsurePaths();blocked=index;blocker=other;flashUntil=Now+.45f;bumpedAt[index]=Now;if (other>=0) hitAt[other]=Now;
			// Shorten the bump by the number of empty cells between the head and blocker.
			var cells=level.arrows[index].cells;
			var head=cells[cells.Length-1];var neck=cells[cells.Length-2];
			// Walks from the cell ahead of the head, counting cells until the blocker's cell or
			// the grid edge.
			int dx=head.x-neck.x,dy=head.y-neck.y,gap=1,x=head.x+dx,y=head.y+dy;
			while (x>=0 && y>=0 && x<level.size && y<level.size && occupants[x,y]!=other) { x+=dx;y+=dy;gap++; }
			// Clamped to 0.12 to 0.68 of a cell: a gap of 1 gives 0.5 step, and 2 gives 1.5,
			// clamped to 0.68.
			bumpDistance[index]=Mathf.Min(step*.68f,Mathf.Max(step*.12f,(gap-.5f)*step));SetVerticesDirty();
		}
		void Update() { if (level!=null && Application.isPlaying) SetVerticesDirty(); }
		/// <summary>
		/// Grid y grows downward while UI y grows upward, hence the flipped subtraction.
		/// </summary>
		Vector2 Point(Cell c) { var r=rectTransform.rect;return r.center+new Vector2((c.x-contentCenter.x)*step,(contentCenter.y-c.y)*step); }
		/// <summary>Keeps straight runs orthogonal and uses small arcs only through real direction changes.</summary>
		List<Vector2> RoundedPath(ArrowData arrow)
		{
			var centres=new List<Vector2>();foreach (var c in arrow.cells) centres.Add(Point(c));
			var result=new List<Vector2>(){centres[0]};
			for (int i=1;i<centres.Count-1;i++)
			{
				Vector2 a=(centres[i]-centres[i-1]).normalized,b=(centres[i+1]-centres[i]).normalized;
				// Nearly collinear segments keep the corner point, so straight runs stay sharp.
				if (Vector2.Dot(a,b)>.99f) result.Add(centres[i]);
				else
				{
					// A quadratic Bezier from 0.36 cell before the corner to 0.36 after, with the
					// corner as control, in 12 segments.
					float radius=step*.36f;var start=centres[i]-a*radius;var end=centres[i]+b*radius;result.Add(start);
					for (int s=1;s<=12;s++){float u=s/12f;result.Add((1-u)*(1-u)*start+2*(1-u)*u*centres[i]+u*u*end);}
				}
			}
			result.Add(centres[centres.Count-1]);return result;
		}
		protected override void OnPopulateMesh(VertexHelper vh)
		{
			vh.Clear();if (level==null || occupants==null) return;EnsurePaths();float now=Now;
			for (int x=0;x<level.size;x++)for (int y=0;y<level.size;y++)
			{
				int id=occupants[x,y];float burst=0;
				if (id>=0 && exits.TryGetValue(id,out var e))
				{
					// Finds the arc distance of the path point nearest this dot.
					var path=paths[id];float closest=0,closestGap=float.MaxValue;var point=Point(new Cell(x,y));
					for (int i=0;i<path.Points.Length;i++)
					{
						float gap=(point-path.Points[i]).sqrMagnitude;
						if (gap<closestGap){closestGap=gap;closest=path.Distances[i];}
					}
					float front=Mathf.Clamp01(closest/e.distance);
					// Solves Travel's .2u+.8u² = front for u, so the dot bursts as the sliding
					// tail passes it; smashed arrows burst every dot at once.
					float wait=e.smash?0:(Mathf.Sqrt(.04f+3.2f*front)-.2f)/1.6f*e.duration;
					float age=now-e.started-wait;
					// Rises over 1/8 s with a sine, then decays exponentially.
					if (age>=0) burst=Mathf.Exp(-age*6)*Mathf.Sin(Mathf.Min(1,age*8)*Mathf.PI*.5f);
				}
				Circle(vh,Point(new Cell(x,y)),1.2f+burst*step*.065f,new Color(.63f,.58f,.8f,.18f+burst*.36f));
			}
			// Oscillates between 0 and 1 with a period of about 1.57 s.
			float pulse=TutorialArrow>=0?.5f-.5f*Mathf.Cos((now-enteredAt)*4):0;
			for (int a=0;a<paths.Length;a++)
			{
				bool hasExit=exits.TryGetValue(a,out var exit);
				float exitAge=hasExit?now-exit.started:0;
				// Dead arrows are skipped unless their exit is still animating.
				if (session!=null && !session.Alive[a] && !(hasExit && exitAge<exit.duration)) continue;
				// Fades in over 0.25 s, each index starting 8 ms after the previous; previews are
				// fully opaque.
				var path=paths[a];float alpha=session==null?1:Mathf.Clamp01((now-enteredAt-a*.008f)/.25f);
				var color=Neon.ArrowColors[a%8];float bump=now-bumpedAt[a];
				// Fully red until 0.65 s after a bump, then eases back to the palette colour by
				// 1.7 s.
				if (bump<1.7f) color=Color.Lerp(color,new Color(1,.13f,.25f),1-Mathf.SmoothStep(0,1,(bump-.65f)/1.05f));
				// The blocking arrow flashes white for 0.32 s.
				if (now-hitAt[a]<.32f) color=Color.Lerp(color,Color.white,Mathf.Exp(-(now-hitAt[a])*10));
				if (hasExit && exit.smash) {DrawFragments(vh,path,color,exitAge,exit.duration,a);continue;}
				// Offset along the path: exit travel if exiting, else the bump, which is 0 at
				// rest.
				float slide=hasExit?ArrowMotionPath.Travel(exitAge,exit.duration,exit.distance):ArrowMotionPath.Bump(bump,bumpDistance[a]);
				path.Window(slide,moving);
				if (hasExit)
				{
					// A faint copy trailing 35 ms behind gives a motion streak.
					path.Window(ArrowMotionPath.Travel(Mathf.Max(0,exitAge-.035f),exit.duration,exit.distance),highlightLine);
					Stroke(vh,highlightLine,step*.23f,new Color(color.r,color.g,color.b,.1f),true);
					// Fades out over the last 9% of the exit.
					alpha*=1-Mathf.SmoothStep(0,1,(exitAge/exit.duration-.91f)/.09f);
				}
				float width=step*.235f;bool tutorial=a==TutorialArrow;
				// The tutorial arrow is bold, high-contrast amber; every other arrow is dimmed.
				if (tutorial) {color=new Color(1,.7f,.15f);width*=1.12f;Stroke(vh,moving,width+step*(.16f+.06f*pulse),new Color(1,.58f,.08f,alpha*.32f),true);Stroke(vh,moving,width+step*.085f,new Color(1,.92f,.6f,alpha),true);}
				else if (TutorialArrow>=0) alpha*=.28f;
				if (a==highlight && now<highlightUntil) Stroke(vh,moving,width+9,new Color(1,.78f,.18f,.2f+.1f*Mathf.Sin(now*8)),true);
				// A dark outline 4 px wider is drawn under the colour stroke.
				Stroke(vh,moving,width+4,new Color(.015f,.004f,.035f,alpha*.9f),true);
				color.a=alpha;Stroke(vh,moving,width,color,true);
				Stroke(vh,moving,width*.48f,new Color(1,1,1,alpha*.16f),false);
				// Shifted copy of the body for a thin specular line.
				highlightLine.Clear();foreach (var p in moving) highlightLine.Add(p+new Vector2(-.8f,1));
				Stroke(vh,highlightLine,width*.17f,new Color(1,1,1,alpha*.54f),false);
				// The glint circles the body only while the arrow rests, phase-offset per index.
				if (!hasExit && slide<.001f)DrawGlint(vh,path,Mathf.Repeat(now*.38f+a*.137f,1)*path.Length,step*.42f,width*.16f,alpha*.65f);
				var direction=path.Direction;var head=moving[moving.Count-1];
				DrawHead(vh,head,direction,tutorial?step*1.15f:step,color);
				// Tap ring around the tutorial arrow's head.
				if (tutorial)DrawTapRing(vh,head,step*(.34f+.06f*pulse),step*.028f,new Color(1,.9f,.56f,alpha));
			}
		}
		static void DrawTapRing(VertexHelper vh,Vector2 center,float radius,float thickness,Color color)
		{
			// 49 pairs of outer and inner vertices form a closed ring of quads.
			int start=vh.currentVertCount;const int sides=48;
			for (int i=0;i<=sides;i++)
			{
				float a=i*Mathf.PI*2/sides;var n=new Vector2(Mathf.Cos(a),Mathf.Sin(a));
				vh.AddVert(center+n*radius,color,Vector2.zero);vh.AddVert(center+n*(radius-thickness),color,Vector2.zero);
				if (i!=0){int o=start+i*2;vh.AddTriangle(o-2,o,o-1);vh.AddTriangle(o,o+1,o-1);}
			}
		}
		/// <summary>Bright traveling highlight, still masked inside the board panel.</summary>
		void DrawGlint(VertexHelper vh,ArrowMotionPath path,float start,float length,float width,float alpha)
		{
			highlightLine.Clear();highlightLine.Add(path.Sample(start));
			float end=Mathf.Min(path.Length,start+length);
			// Adds interior vertices that fall within the glint's span so it follows curves.
			for (int i=0;i<path.Points.Length;i++) if (path.Distances[i]>start && path.Distances[i]<end) highlightLine.Add(path.Points[i]);
			highlightLine.Add(path.Sample(end));
			Stroke(vh,highlightLine,width,new Color(1,1,1,alpha),false);
		}
		static void DrawHead(VertexHelper vh,Vector2 head,Vector2 dir,float step,Color color)
		{
			// Perpendicular for the head's half-width; the head is drawn as a dark backing, a
			// coloured triangle, then a white highlight.
			var p=new Vector2(-dir.y,dir.x)*step*.19f;var tip=head+dir*step*.24f;var back=head-dir*step*.15f;
			Triangle(vh,tip+dir,back+p*1.1f,back-p*1.1f,new Color(.02f,0,.04f,color.a*.9f));
			Triangle(vh,tip,back+p,back-p,color);
			Triangle(vh,tip-dir*1.7f,back+p*.77f,back,new Color(1,1,1,color.a*.36f));
		}
		static void DrawFragments(VertexHelper vh,ArrowMotionPath path,Color color,float age,float duration,int seed)
		{
			// Opacity falls linearly to zero; one fragment per 14 px of body, kept within 8 to 32.
			float a=Mathf.Clamp01(1-age/duration);int count=Mathf.Clamp(Mathf.CeilToInt(path.Length/14),8,32);
			for (int i=0;i<count;i++)
			{
				// Offsets come from sine and cosine of index and seed, so each fragment follows
				// the same path every frame, drifting outward and falling quadratically.
				var c=path.Sample(path.Length*i/(count-1f))+new Vector2(Mathf.Sin(i*19+seed),Mathf.Cos(i*13+seed))*age*180+Vector2.down*age*age*250;
				float r=3+2*Mathf.Sin(i);
				Triangle(vh,c+Vector2.up*r,c+new Vector2(r,-r),c+new Vector2(-r,-r),new Color(color.r,color.g,color.b,a));
			}
		}
		static void Triangle(VertexHelper vh,Vector2 a,Vector2 b,Vector2 c,Color col)
		{int s=vh.currentVertCount;vh.AddVert(a,col,Vector2.zero);vh.AddVert(b,col,Vector2.zero);vh.AddVert(c,col,Vector2.zero);vh.AddTriangle(s,s+1,s+2);}
		static void Circle(VertexHelper vh,Vector2 p,float radius,Color color)
		{
			int start=vh.currentVertCount;vh.AddVert(p,color,Vector2.zero);var clear=new Color(color.r,color.g,color.b,0);
			// A solid centre fan plus a 0.75 px ring fading to transparent, which softens the
			// edge.
			for (int i=0;i<=20;i++){float a=i*Mathf.PI*2/20;var n=new Vector2(Mathf.Cos(a),Mathf.Sin(a));var o=start+1+i*2;vh.AddVert(p+n*radius,color,Vector2.zero);vh.AddVert(p+n*(radius+.75f),clear,Vector2.zero);if(i>0){vh.AddTriangle(start,o-2,o);vh.AddTriangle(o-2,o-1,o);vh.AddTriangle(o-1,o+1,o);}}
		}
		static void Stroke(VertexHelper vh,IList<Vector2> points,float width,Color color,bool antialias)
		{
			// Each point adds 2 vertices, or 4 with an 0.8 px transparent fringe on both sides
			// when antialiased.
			if(points.Count<2)return;int start=vh.currentVertCount;var clear=new Color(color.r,color.g,color.b,0);int strip=antialias?4:2;
			for (int i=0;i<points.Count;i++)
			{
				// The normal comes from the neighbouring points, so joints bend smoothly.
				var direction=(points[Mathf.Min(i+1,points.Count-1)]-points[Mathf.Max(0,i-1)]).normalized;var normal=new Vector2(-direction.y,direction.x);
				if (antialias) vh.AddVert(points[i]+normal*(width*.5f+.8f),clear,Vector2.zero);
				vh.AddVert(points[i]+normal*width*.5f,color,Vector2.zero);vh.AddVert(points[i]-normal*width*.5f,color,Vector2.zero);
				if (antialias) vh.AddVert(points[i]-normal*(width*.5f+.8f),clear,Vector2.zero);
				// Joins each vertex row to the previous one with two triangles per band.
				if (i>0) for (int outer=0;outer<strip-1;outer++)
				{int p=start+(i-1)*strip+outer,q=p+strip;vh.AddTriangle(p,q,p+1);vh.AddTriangle(p+1,q,q+1);}
			}
			// Only the start gets a round cap; the end is covered by the head.
			Circle(vh,points[0],width*.5f,color);
		}
		public void OnPointerClick(PointerEventData e)
		{
			if (!interactive || session==null)return;EnsurePaths();
			RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform,e.position,e.pressEventCamera,out var p);
			int hit=-1;float nearest=float.MaxValue;
			for (int a=0;a<session.Alive.Length;a++)
			{
				if (!session.Alive[a]) continue;
				var points=paths[a].Points;
				for (int i=1;i<points.Length;i++)
				{
					var from=points[i-1];var segment=points[i]-from;
					// Projects the tap onto each segment; the floor avoids dividing by zero on
					// zero-length segments.
					float u=Mathf.Clamp01(Vector2.Dot(p-from,segment)/Mathf.Max(.001f,segment.sqrMagnitude));
					float distance=Vector2.Distance(p,from+segment*u);
					if (distance<nearest){nearest=distance;hit=a;}
				}
			}
			// E.g. with a 60 px cell, taps within 20.4 px of a body count.
			if(hit>=0 && nearest<step*.34f)clicked?.Invoke(hit);
		}
	}
	/// <summary>
	/// Polyline path of an arrow with cumulative arc lengths, used to draw its body and exit motion.
	/// </summary>
	public sealed class ArrowMotionPath
	{
		public readonly Vector2[] Points;
		public readonly float[] Distances;
		public float Length => Distances[Distances.Length - 1];
		/// <summary>
		/// Needs at least two points.
		/// </summary>
		public Vector2 Direction => (Points[Points.Length-1]-Points[Points.Length-2]).normalized;
		public ArrowMotionPath(IList<Vector2> points)
		{
			Points=new Vector2[points.Count];Distances=new float[points.Count];
			for (int i=0;i<points.Count;i++) {Points[i]=points[i];if(i>0)Distances[i]=Distances[i-1]+Vector2.Distance(points[i-1],points[i]);}
		}
		public Vector2 Sample(float distance)
		{
			// Distances outside the path extend along the first or last segment.
			if(distance<=0)return Points[0]+(Points[1]-Points[0]).normalized*distance;
			if(distance>=Length)return Points[Points.Length-1]+Direction*(distance-Length);
			for (int i=1;i<Distances.Length;i++) if(distance<=Distances[i])return Vector2.Lerp(Points[i-1],Points[i],Mathf.InverseLerp(Distances[i-1],Distances[i],distance));
			return Points[Points.Length-1];
		}
		public void Window(float travel,List<Vector2> output)
		{
			// A body-length window starting at travel; interior vertices within 0.001 of either
			// end are dropped to avoid duplicates.
			output.Clear();output.Add(Sample(travel));float end=Length+travel;
			for (int i=0;i<Points.Length;i++) if(Distances[i]>travel+.001f && Distances[i]<end-.001f)output.Add(Points[i]);
			output.Add(Sample(end));
		}
		/// <summary>Accelerating exit: starts gently and speeds up as it leaves.</summary>
		public static float Travel(float age,float duration,float distance)
		{
			float u=Mathf.Clamp01(age/duration);
			// E.g. u = 0.5 gives 0.3 of the distance; speed rises from 0.2 to 1.8 times the
			// average.
			return distance*(.2f*u+.8f*u*u);
		}
		/// <summary>
		/// Small punished impact: a fast 110 ms head compression, 60 ms hold,
		/// then a smooth 210 ms return to exactly zero.
		/// </summary>
		public static float Bump(float age,float distance)
		{
			// 0.38 s in total, with 0 returned outside that span.
			const float forward=.11f,hold=.06f,back=.21f;
			if (age<0||age>=forward+hold+back) return 0;
			if (age<forward) return distance*(1-Mathf.Pow(1-age/forward,3));
			if (age<forward+hold) return distance;
			float u=(age-forward-hold)/back;
			// A reversed smoothstep brings the offset back to exactly 0.
			return distance*(1-u*u*(3-2*u));
		}
	}
	/// <summary>
	/// Pressed depth: every child face travels down while the button is held.
	/// </summary>
	public sealed class ButtonDepth : MonoBehaviour,IPointerDownHandler,IPointerUpHandler,IPointerExitHandler
	{
		/// <summary>
		/// Rest positions captured in Start, so children must be in place by then.
		/// </summary>
		RectTransform[] faces; Vector2[] origins;
		float offset; bool held;
		void Start()
		{
			int n=transform.childCount;faces=new RectTransform[n];origins=new Vector2[n];
			for (int i=0;i<n;i++) { faces[i]=transform.GetChild(i) as RectTransform; if (faces[i]) origins[i]=faces[i].anchoredPosition; }
		}
		void Update()
		{
			if (faces==null) return;
			// A frame-rate independent approach toward 2.5 px down when held and 0 when released.
			offset=Mathf.Lerp(offset,held?2.5f:0,1f-Mathf.Exp(-Time.unscaledDeltaTime*30));
			for (int i=0;i<faces.Length;i++) if (faces[i]) faces[i].anchoredPosition=origins[i]+Vector2.down*offset;
		}
		/// <summary>
		/// Needs a Button on this object and only presses while it is interactable.
		/// </summary>
		public void OnPointerDown(PointerEventData e) { held=GetComponent<Button>().IsInteractable(); }
		public void OnPointerUp(PointerEventData e) { held=false; }
		public void OnPointerExit(PointerEventData e) { held=false; }
		void OnDisable()
		{
			// Snaps faces back at once, so a disable in mid-press leaves no offset.
			held=false;offset=0;
			if (faces!=null) for (int i=0;i<faces.Length;i++) if (faces[i]) faces[i].anchoredPosition=origins[i];
		}
	}
}
