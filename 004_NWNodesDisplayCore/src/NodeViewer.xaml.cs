/*
 * Draws a knowledge-base node tree from a NetWeaver engine as a DevExpress diagram inside a WPF
 * user control, and reports close clicks, shape selections and pane selections through events.
 * DisplayItems clears the diagram and adds the goal node as shape 0. It then walks the goal's
 * children depth-first through DoDrawing, which appends each shape to _shapes and records a
 * parent-to-child index pair and a connection style. Afterwards connectors are built from those
 * pairs, LayoutShapesSimple places shapes by breadth-first level, and the diagram is fitted to its
 * items. On update calls the bound data row is first pushed into the engine's variables through
 * DbMapping, and shapes are colored by node value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Media;
using DevExpress.Diagram.Core;
using DevExpress.Xpf.Diagram;
using NetWeaver2.Engine;
using System.Windows;
using System.Windows.Controls;


namespace NetWeaverNodeDisplay;

/// <summary>
/// Interaction logic for NodeViewer.xaml
/// </summary>
public partial class NodeViewer : System.Windows.Controls.UserControl
{

	#region NodeViewer Class Data Members

	/// <summary>
	/// Shapes in creation order. A shape's position in this list is the index used by Connections,
	/// the ConnectionType keys, the Tag "Id" entry and the layout, so the list must be cleared
	/// together with those collections.
	/// </summary>
	private readonly List<DiagramShape> _shapes = [];

	#endregion

	#region NodeViewer Class constructor

	public NodeViewer()
	{
		// Must run before the next lines, because dgControl is created by the XAML and is used
		// when the selection handler is attached.
		InitializeComponent();
		// connections are a list of dictionaries with the key being the parent index and the value being the child index
		// it determines how the shapes are connected
		Connections = (List<Dictionary<int, int>>)([]);
		ConnectionType = (Dictionary<string, string>)([]);
		IsSelected = false;
		dgControl.SelectionChanged += new EventHandler<DiagramSelectionChangedEventArgs>(dgControl_SelectionChanged);
	}

	#endregion


	#region NodeViewer Class Properties

	public int NodeViewerId
	{
		get; set;
	}

	public bool IsSelected
	{
		get; set;
	}

	public string NodeViewerName
	{
		get; set;
	}


	public string? NodeNameDisplayed
	{
		get; set;
	}

	/// <summary>
	/// If this is still null when DisplayItems runs, an engine is created there from ModelName.
	/// </summary>
	public NetWeaverEngine NwEngine
	{
		get; set;
	}

	public string ModelName
	{
		get; set;
	}


	public string? ParentName
	{
		get; set;
	}
	
	/// <summary>
	/// Row whose values are written into the engine's input variables on non-init displays; when
	/// null, that join is skipped.
	/// </summary>
	public DataRow data
	{
		get; set;
	}

	/// <summary>
	/// DoDrawing adds exactly one pair to each dictionary, and readers of this list use only its
	/// first pair.
	/// </summary>
	List<Dictionary<int, int>> Connections
	{
		get; set;
	}

	/// <summary>
	/// Keys have the form "parent ---- child" using shape indices, for example "0 ---- 3". Values
	/// are "conditional", "persistent" or "normal". The key format must match the one
	/// CreateConnector builds, or every connector falls back to the plain black style.
	/// </summary>
	public Dictionary<string, string> ConnectionType
	{
		get; set;
	}

	/// <summary>
	/// Expected to hold KnowledgeBaseName and DatabaseFieldName columns. It must be set whenever
	/// data is set, because JoinData reads its rows.
	/// </summary>
	public DataTable DbMapping
	{
		get;set;
	}

	public string StartNodeName { get; set; }

	#endregion

	#region NodeViewer Class Events


	public event EventHandler<NodeViewEventArgs>? CloseClick;
	public event EventHandler<NodeSelectionEventArgs>? NodeSelected;
	public event EventHandler<NodePaneEventArgs>? NodePaneSelected;


	#endregion

	#region NodeViewerClass Methods

	/// <summary>
	/// Draws the uncolored tree; nothing happens when StartNodeName is empty, and the success flag
	/// from DisplayItems is dropped.
	/// </summary>
	public void InitViewer()
	{
		if (!string.IsNullOrEmpty(StartNodeName)) DisplayItems(StartNodeName, true);
		return;
	}

	/// <summary>
	/// Redraws with value colors, reading the current data row first.
	/// </summary>
	public void UpdateViewer()
	{
		if (!string.IsNullOrEmpty(StartNodeName)) DisplayItems(StartNodeName, false);
		return;
	}

	public void SetSelection(bool isSelected)
	{
		IsSelected = isSelected;
	}

	/// <summary>
	/// Hidden keeps the control's layout space, unlike Collapsed. SetSelection alone does not
	/// change what is shown; this call must follow it.
	/// </summary>
	public void RefreshViewer()
	{
		dgControl.Visibility = IsSelected ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
	}

	#endregion

	#region DisplayItems Class Methods

	
	/// <summary>
	/// This method can be called in two ways. 
	/// 1. When the Node is first displayed. 
	/// It will display the entire tree of Nodes. No color is displayed. 
	/// 2. When the viewer is updated, it displays the tree again
	/// with colors calculated from the current node values.
	/// </summary>
	/// <param name="goalName"></param>
	/// <param name="isInit"></param>
	/// <returns></returns>
	public bool DisplayItems(string goalName, bool isInit)
	{
		try
		{
			// All three index-based collections are reset here, so shape indices restart at 0 on
			// every redraw.
			dgControl.Items.Clear();
			_shapes.Clear();
			Connections?.Clear();
			ConnectionType?.Clear();
			// Re-creates the collections if outside code set them to null.
			Connections ??= (List<Dictionary<int, int>>)([]);
			ConnectionType ??= (Dictionary<string, string>)([]);
			NwEngine ??= new NetWeaverEngine(ModelName);
			var kb = NwEngine.KB;
			DNode goalNode = kb.GetNamedObject(goalName);
			// This underscored goal name is also written as the "Parent" tag of every child shape.
			ParentName = goalNode.GetName().Replace(' ', '_');

			// In both branches, a goal with no children adds no shapes, so the diagram stays
			// empty.
			if (isInit == true)
			{
				// if the node has children, process them        
				if (goalNode.ChildrenCount() > 0)
				{
					// add the top goal node first
					var shapeParent = new DiagramShape
					{
						Shape = BasicFlowchartShapes.StartEnd,
						Content = goalNode.GetType().Name == "DCalcedVarNode" ? "=" : "OR",
						Height = 40,
						Width = 40,
						Position = new System.Windows.Point(100, 100),
						Background = new SolidColorBrush(System.Windows.Media.Colors.White),
						Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black),
						ToolTip = new TextBlock()
						{
							Inlines =
								{
									new System.Windows.Documents.Run ("Name: " + goalNode.GetName()),
									new System.Windows.Documents.LineBreak(),
									new System.Windows.Documents.Run("No data")
								}
						},
						Tag = new Dictionary<string, string>
						{
							{ "Id", "0" },
							{ "Name", goalNode.GetName() },
							{ "Type", goalNode.GetType().Name },
							{ "Parent", ParentName },
							{ "Value", string.Empty },
							{ "Hint", goalNode.GetHint() ?? string.Empty }
							}
					};
					// The root is always index 0, matching its Tag Id "0" and the start index of
					// the breadth-first layout.
					_shapes.Add(shapeParent);
					dgControl.Items.Add(shapeParent);

					// now recursively process children using the abstract node
					for (int i = 0; i < goalNode.ChildrenCount(); i++)
						AddChild(goalNode.GetChild(i), 0, isInit);
				}
			}
			else // it's not init, so values and colors are displayed
			{
				// Runs before any node Value is read for the tooltips and colors below.
				if (data != null) JoinData(kb);
				// if the node has children, process them        
				if (goalNode.ChildrenCount() > 0)
				{
					// add the top goal node first
					var shapeParent = new DiagramShape
					{
						Shape = BasicFlowchartShapes.StartEnd,
						Content = goalNode.GetType().Name == "DCalcedVarNode" ? "=" : "OR",
						Height = 40,
						Width = 40,
						Position = new System.Windows.Point(100, 100),
						Background = new SolidColorBrush(System.Windows.Media.Colors.White),
						Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black),
						ToolTip = new TextBlock()
						{
							Inlines =
								{
									new System.Windows.Documents.Run ("Name: " + goalNode.GetName()),
									new System.Windows.Documents.LineBreak(),
									new System.Windows.Documents.Run("Value: " + goalNode.Value.ToString())
								}
						},
						Tag = new Dictionary<string, string>
						{
							{ "Id", "0" },
							{ "Name", goalNode.GetName() },
							{ "Type", goalNode.GetType().Name },
							{ "Parent", "none" },
							{ "Value", goalNode.Value.ToString() },
							{ "Hint", goalNode.GetHint() ?? string.Empty }
							}
					};
					_shapes.Add(shapeParent);
					dgControl.Items.Add(shapeParent);

					// now recursively process children using the abstract node
					for (int i = 0; i < goalNode.ChildrenCount(); i++)
						AddChild(goalNode.GetChild(i), 0, isInit);
				}

			}

			// connect shapes which are on specific index position in the control and stores a connection type
			foreach (Dictionary<int, int> dict in Connections)
			{
				foreach (KeyValuePair<int, int> pair in dict)
				{
					// Returns null for an out-of-range index pair, and that pair is then skipped.
					DiagramConnector connector = CreateConnector(pair.Key, pair.Value);
					if (connector != null)
						dgControl.Items.Add(connector);
					// Stops after the first pair, since DoDrawing puts only one pair in each
					// dictionary.
					break; // process only one pair in the dictionary
				}
			}

			// equally space the shapes, beginning with parents then children
			LayoutShapesSimple();

			// fit diagram to items
			try
			{
				// Fitting failures are ignored, so a good drawing still returns true.
				dgControl.FitToItems(dgControl.Items.OfType<DiagramItem>());
			}
			catch { }

			dgControl.InvalidateVisual();
			return true;
		}
		catch (Exception exc)
		{
			// The diagram may be left partly filled, because items added before the error are not
			// removed.
			System.Diagnostics.Debug.WriteLine($"DisplayItems error: {exc.Message}");
			return false;
		}
	}


	/// <summary>
	/// This method lays a flowchart visualization vertically for the node-based display.
	/// </summary>
	private void LayoutShapesSimple()
	{
		// An empty list means the goal had no children and nothing was drawn.
		if (_shapes.Count == 0)
		{
			return;
		}

		// Create a parent-child relationship map based on Connections
		var childrenMap = new Dictionary<int, List<int>>();
		// Builds a parent index to child index list map from the one-pair dictionaries.
		foreach (var dict in Connections)
		{
			foreach (var pair in dict)
			{
				if (!childrenMap.TryGetValue(pair.Key, out var list))
				{
					list = new List<int>();
					childrenMap[pair.Key] = list;
				}
				list.Add(pair.Value);
			}
		}

		// Perform BFS starting from the root node index (assumed to be 0)
		var levels = new Dictionary<int, int>();
		var queue = new Queue<int>();
		// Breadth-first walk from the root at index 0; levels[i] is the depth of shape i.
		levels[0] = 0;
		queue.Enqueue(0);

		while (queue.Count > 0)
		{
			int currentIndex = queue.Dequeue();
			if (!childrenMap.TryGetValue(currentIndex, out var children)) continue;

			foreach (var child in children)
			{
				// Skips shapes already given a level. DoDrawing gives each shape one parent, so
				// this matters only if the pairs repeat.
				if (levels.ContainsKey(child)) continue;
				levels[child] = levels[currentIndex] + 1;
				queue.Enqueue(child);
			}
		}

		// Group shapes by BFS level and order by level index
		var levelsGrouped = levels.GroupBy(kv => kv.Value).OrderBy(g => g.Key);
		// With these spacings, the root lands at (0,0), and its first two children at (0,100) and
		// (120,100).
		double horizontalSpacing = 120; // Horizontal distance between sibling nodes
		double verticalSpacing = 100;   // Vertical distance between parent and child

		foreach (var levelGroup in levelsGrouped)
		{
			var indices = levelGroup.Select(p => p.Key).ToList();
			for (int i = 0; i < indices.Count; i++)
			{
				int shapeIndex = indices[i];
				if (shapeIndex < 0 || shapeIndex >= _shapes.Count) continue;
				var shape = _shapes[shapeIndex];

				// The x slot is the shape's order within its level group, not its parent's
				// position, so children are not centered under their parents.
				shape.Position = new System.Windows.Point(
					x: ((double)i * horizontalSpacing),  // X axis (horizontal)
					y: ((double)levelGroup.Key * verticalSpacing)); // Y axis (vertical)
			}
		}
	}

	/// <summary>
	/// Root children get parent index 0, the root shape's index.
	/// </summary>
	private void AddChild(DNode child, int parentIndex, bool isInit)
	{
		DoDrawing(child, parentIndex, isInit);
	}

	/// <summary>
	/// Example: 0.3 gives PaleTurquoise, and exactly -0.6 fails the first test and gives
	/// LightCoral. Values of 0.6 and above give DodgerBlue.
	/// </summary>
	public System.Windows.Media.Color LookupColorForRange(double value, bool isNull)
	{
		if (isNull)
			return Colors.Gray;
		if (value < -0.6)
			return Colors.Red;
		if (value < -0.2)
			return Colors.LightCoral;
		if (value < 0.2)
			return Colors.Thistle;
		if (value < 0.6)
			return Colors.PaleTurquoise;
		return Colors.DodgerBlue;
	}

	public SolidColorBrush ReturnColor(DNode child)
	{
		// Ignored nodes are shown gray whatever their value.
		return new SolidColorBrush(child.Ignore == false ? LookupColorForRange(child.Value, false) : LookupColorForRange(0, true));
	}

	private void DoDrawing(DNode child, int parentIndex, bool isInit)
	{

		// Init draws white with black text. Updates use the value color with white text, which
		// SetShapeSize overrides for DKNode.
		var background = isInit == true ? new SolidColorBrush(Colors.White) : ReturnColor(child);
		var foreground = isInit == true ? new SolidColorBrush(Colors.Black) : new SolidColorBrush(Colors.White);
		var toolTip = CreateTextBlock(child);
		var childValue = GetChildValue(child);
		// The tag is built before the shape is added, so its Id (_shapes.Count) equals the index
		// the shape gets below.
		var tag = CreateNodeDictionary(child, ParentName, childValue);
		var shape = CreateDiagramShape(child, background, foreground, toolTip, tag);

		_shapes.Add(shape);
		dgControl.Items.Add(shape);

		// Example: with the root and two shapes already present, this shape is index 3, and the
		// key recorded is "parent ---- 3".
		int currentIndex = _shapes.Count - 1;
		Connections.Add(new Dictionary<int, int> { { parentIndex, currentIndex } });
		var connectionType = GetConnectionType(child, parentIndex, currentIndex);
		// Dictionary.Add throws on a repeated key, but each call creates a new currentIndex, so
		// keys stay unique within one redraw.
		ConnectionType.Add(parentIndex.ToString() + " ---- " + currentIndex.ToString(), connectionType);

		// Preorder recursion: a node's whole subtree gets consecutive indices before its next
		// sibling, and recursion depth equals tree depth.
		for (int i = 0; i < child.ChildrenCount(); i++)
			DoDrawing(child.GetChild(i), currentIndex, isInit);
	}

	private TextBlock CreateTextBlock(DNode child)
	{
		var toolTip = new TextBlock();
		toolTip.Inlines.Add(new System.Windows.Documents.Run("Name: "));
		toolTip.Inlines.Add(child.GetName());
		toolTip.Inlines.Add(new System.Windows.Documents.LineBreak());
		// If reading the hint fails, both the hint and its line break are left out.
		try
		{
			toolTip.Inlines.Add(child.GetHint());
			toolTip.Inlines.Add(new System.Windows.Documents.LineBreak());
		}
		catch { }
		toolTip.Inlines.Add(new System.Windows.Documents.Run("Value: "));
		try
		{
			// A failing Value read shows "No Data" instead.
			toolTip.Inlines.Add(Convert.ToString(child.Value));
		}
		catch
		{
			toolTip.Inlines.Add(new System.Windows.Documents.Run("No Data"));
		}

		return toolTip;
	}

	private double GetChildValue(DNode child)
	{
		try
		{
			return child.Value;
		}
		catch
		{
			// Falls back to 0 when reading Value throws, so the tag shows "0".
			return 0;
		}
	}

	private Dictionary<string, string> CreateNodeDictionary(DNode child, string parentName, double value)
	{
		return new Dictionary<string, string>
	{
		{ "Id", _shapes.Count.ToString() },
		{ "Name", child.GetName() },
		{ "Type", child.GetType().Name },
		{ "Parent", parentName },
		{ "Value", value.ToString() },
		{ "Hint", child.GetHint() ?? string.Empty }
	};
	}

	private DiagramShape CreateDiagramShape(DNode child, SolidColorBrush background, SolidColorBrush foreground, TextBlock toolTip, Dictionary<string, string> tag)
	{
		// The initial (100,100) position is replaced by LayoutShapesSimple for every shape the
		// breadth-first walk reaches.
		var shape = new DiagramShape
		{
			Shape = GetShapeGeometry(child),
			Content = GetShapeContent(child),
			ToolTip = toolTip,
			Background = background,
			Foreground = foreground,
			Tag = tag,                       
			Position = new System.Windows.Point(100, 100)
		};

		// Runs last, so its shape and color choices override the geometry and brushes set above.
		SetShapeSize(child, shape);

		return shape;
	}

	private ShapeDescription GetShapeGeometry(DNode child)
	{
		// Matches the exact runtime type name, so any type not listed here falls to the default
		// shape.
		switch (child.GetType().Name)
		{
			case "DSwitchNode":
			case "DVarNode":
			case "DGoalHolderNode":
				return BasicShapes.RoundedRectangle;
			default:
				return BasicFlowchartShapes.StartEnd;
		}
	}

	private string GetShapeContent(DNode child)
	{
		switch (child.GetType().Name)
		{
			case "DOrNode":
				return "OR";
			case "DAndNode":
				return "AND";
			case "DNotNode":
				return "Not";
			case "DSwitchNode":
				var switchNode = child as DSwitchNode;
				// Shows the node name, a dashed separator, then one argument name per line. A
				// failed cast gives an empty argument list.
				return $"{child.GetName()}\r\n----------\r\n{GetSwitchNodeArgs(switchNode)}";
			case "DXorNode":
				return "XOR";
			case "DCompareNode":
				return "AND";
			case "DUnionNode":
				return "U";
			case "DGTNode":
				return ">";
			case "DGENode":
				return "≥";
			case "DEqualsNode":
				return "=";
			case "DLENode":
				return "≤";
			case "DLTNode":
				return "<";
			case "DAddNode":
				return "+";
			case "DSubNode":
				return "-";
			case "DMultNode":
				return "x";
			case "DMultiNode":
				return "*";
			case "DDivNode":
				return "/";
			case "DPINode":
				return "PI";
			case "DIfNode":
				return "if";
			case "DFuncNode":
				var functionNode = child as DFuncNode;
				return GetFuncNodeContent(functionNode);
			case "DVarNode":
				return child.GetName();
			case "DGoalHolderNode":
				return child.GetName();
			case "DSorNode":
				return "SOR";
			case "DFuzzyCurveNode":
				return child.GetName();
			case "DCoordinatePairNode":
				return "xy";
			case "DVarHolderNode":
				return child.GetName();
			case "DUndeterminedNode":
				return child.GetName();
			case "DKNode":
				return child.GetName();
			default:
				return child.GetName();
		}
	}

	private string GetSwitchNodeArgs(DSwitchNode switchNode)
	{
		// A null node, for example from a failed cast, gives an empty argument list.
		if (switchNode == null)
			return string.Empty;

		string args = "";
		for (int i = 0; i < switchNode.ArgCount(); i++)
			args += switchNode.GetArg(i).GetName() + "\r\n";

		return args;
	}

	private string GetFuncNodeContent(DFuncNode funcNode)
	{
		if (funcNode == null)
			return "FUNC";

		// Unlisted function codes and a null node both show "FUNC".
		switch (funcNode.fFuncCode)
		{
			case NW_NodeCodes.__MIN: return "MIN";
			case NW_NodeCodes.__MAX: return "MAX";
			case NW_NodeCodes.__AVE: return "AVE";
			case NW_NodeCodes.__AVENZ: return "AVENZ";
			case NW_NodeCodes.__COS: return "COS";
			case NW_NodeCodes.__SIN: return "SIN";
			case NW_NodeCodes.__TAN: return "TAN";
			case NW_NodeCodes.__COSH: return "COSH";
			case NW_NodeCodes.__SINH: return "SINH";
			case NW_NodeCodes.__TANH: return "TANH";
			case NW_NodeCodes.__ACOS: return "ACOS";
			case NW_NodeCodes.__ASIN: return "ASIN";
			case NW_NodeCodes.__LN: return "LN";
			case NW_NodeCodes.__EXP: return "EXP";
			case NW_NodeCodes.__SQRT: return "SQRT";
			case NW_NodeCodes.__ABS: return "ABS";
			case NW_NodeCodes.__CEIL: return "CEIL";
			case NW_NodeCodes.__FLOOR: return "FLOOR";
			case NW_NodeCodes.__ROUND: return "ROUND";
			case NW_NodeCodes.__D2R: return "D2R";
			case NW_NodeCodes.__R2D: return "R2D";
			case NW_NodeCodes.__ATAN: return "ATAN";
			case NW_NodeCodes.__LOG: return "LOG";
			case NW_NodeCodes.__POW: return "POW";
			case NW_NodeCodes.__MOD: return "MOD";
			default: return "FUNC";
		}
	}

	private void SetShapeSize(DNode child, DiagramShape shape)
	{
		// Every branch sets font size 14; only height, width and some shapes and colors differ.
		switch (child.GetType().Name)
		{
			case "DVarNode":
				shape.Height = 25;
				shape.Width = 60;
				shape.FontSize = 14;
				break;
			case "DGoalHolderNode":
				shape.Height = 25;
				shape.Width = 70;
				shape.FontSize = 14;
				shape.Shape = BasicShapes.Ellipse;
				break;
			case "DKNode":
				shape.Height = 28;
				shape.Width = 60;
				shape.FontSize = 14;
				shape.Background = new SolidColorBrush(Colors.DarkSlateBlue);
				shape.Foreground = new SolidColorBrush(Colors.White);
				shape.Shape = BasicShapes.RoundedRectangle;
				break;
			default:
				shape.Height = 28;
				shape.Width = 28;
				shape.FontSize = 14;
				break;
		}
	}

	private string GetConnectionType(DNode child, int parentIndex, int currentIndex)
	{
		try
		{
			// Nodes that are not DProxyNode throw here, and the catch turns that into "normal".
			var abstractChild = (DProxyNode)child;
			// Conditional is tested first, so a node whose boss has both flags set is drawn as
			// conditional.
			if (abstractChild.ItsBoss().ConditionalIgnore == true)
				return "conditional";
			if (abstractChild.ItsBoss().PersistentIgnore == true)
				return "persistent";
		}
		catch { }
		return "normal";
	}

	private DiagramConnector CreateConnector(int parentIndex, int childIndex)
	{
		// Guards indices against _shapes so that a stale pair cannot index past the list.
		if (parentIndex < 0 || childIndex < 0 || parentIndex >= _shapes.Count || childIndex >= _shapes.Count)
			return null;

		var parentShape = _shapes[parentIndex];
		var childShape = _shapes[childIndex];
		var key = parentIndex.ToString() + " ---- " + childIndex.ToString();

		// Create the connector
		var connector = new DiagramConnector
		{
			BeginItem = parentShape,
			EndItem = childShape,
			StrokeThickness = 2,
			EndArrow = ArrowDescriptions.Filled90,
		};

		// Apply style based on connection type
		if (ConnectionType.TryGetValue(key, out var type))
		{
			switch (type)
			{
				case "conditional":
					connector.Stroke = new SolidColorBrush(Colors.DarkGray);
					// Dash pattern of 2 units drawn and 6 units gap, in stroke-thickness units.
					connector.StrokeDashArray = new DoubleCollection(new List<double> { 2, 6 });
					break;
				case "persistent":
					connector.Stroke = new SolidColorBrush(Colors.White);
					connector.StrokeDashArray = new DoubleCollection(new List<double> { 2, 6 });
					break;
				default:
					connector.Stroke = new SolidColorBrush(Colors.Black);
					break;
			}
		}
		else
		{
			// Default style if no type is found
			connector.Stroke = new SolidColorBrush(Colors.Black);
		}

		return connector;
	}

	// Puts the data row's value of each input variable (its field found through DbMapping) into the engine.
	private void JoinData(DKnowledgeBase kb)
	{
		// Each engine variable is matched to a row column through DbMapping.
		for (int i = 0; i < kb.VarCount(); i++)
		{
			var field = LookupDBField(DbMapping, kb.GetVar(i).GetName());
			// A variable whose field is not a column of the row gets null.
			TDbLinkInfo.SetNodeValue(kb.GetVar(i), data.Table.Columns.Contains(field) ? data[field] : null);
		}
	}

	internal static string LookupDBField(DataTable dbMapping, string v)
	{
		var returnName = v;
		foreach (DataRow row in dbMapping.Rows)
		{
			// Case-insensitive match that treats spaces as underscores, so "Soil Depth" matches
			// "soil_depth". The first matching row wins.
			if (Convert.ToString(row["KnowledgeBaseName"]).ToLower().Replace(' ', '_') == v.ToLower().Replace(' ', '_'))
			{
				returnName = Convert.ToString(row["DatabaseFieldName"]);
				break;
			}
		}
		// With no match, the variable's own name is used as the field name.
		return returnName;
	}

	#endregion

	#region Events

	private void CloseButton_Click(object? sender, RoutedEventArgs e)
	{
		// Reports this viewer's id and name so the owner can remove it.
		CloseClick?.Invoke(this, new NodeViewEventArgs(NodeViewerId, NodeViewerName));
		return;
	}

	private void dgControl_SizeChanged(object sender, SizeChangedEventArgs e)
	{
		// A zero previous size occurs on the first layout pass and would make the ratios divide by
		// zero, so scaling is skipped then.
		if (e.PreviousSize.Width != 0 && e.PreviousSize.Height != 0)
		{
			double scaleWidth = e.NewSize.Width / e.PreviousSize.Width;
			double scaleHeight = e.NewSize.Height / e.PreviousSize.Height;
			foreach (DiagramShape shape in _shapes)
			{
				shape.Position = new System.Windows.Point(shape.Position.X * scaleWidth, shape.Position.Y * scaleHeight);
				// Sizes compound across resizes: growing the width from 400 to 800 doubles each
				// shape's x and width.
				shape.Width *= scaleWidth;
				shape.Height *= scaleHeight;
			}
		}
		try
		{
			// Fitting failures are ignored here as in DisplayItems.
			dgControl.FitToItems(dgControl.Items.OfType<DiagramItem>());
		}
		catch { }
		dgControl.UpdateLayout();
	}

	private void dgControl_SelectionChanged(object? sender, DiagramSelectionChangedEventArgs e)
	{
		// Only the first selected shape is reported. Connectors are not shapes and are ignored.
		var selectedShape = dgControl.SelectedItems.OfType<DiagramShape>().FirstOrDefault();
		var id = 0;
		var name = string.Empty;
		// With no shape selected, id 0 and an empty name are sent. Id 0 is also the root, so only
		// the empty name tells them apart.
		if (selectedShape?.Tag is Dictionary<string, string> tag)
		{
			id = Convert.ToInt32(tag["Id"]);
			name = tag["Name"];
		}
		NodeSelected?.Invoke(this, new NodeSelectionEventArgs(NodeViewerId, id, name));
		return;
	}
	private void NodeTitle_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
	{
		this.IsSelected = true;
		// The sender must be a Label whose Tag holds an integer, or the conversion throws.
		var name = ((Label)sender).Content;
		var id = Convert.ToInt32(((Label)sender).Tag.ToString());
		NodePaneSelected?.Invoke(this, new NodePaneEventArgs(NodeViewerId, id, name.ToString()));
		return;
    }

	private void dgControl_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
	{
		return;
	}

	private void dgControl_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
	{
		return;
	}

	#endregion

}
