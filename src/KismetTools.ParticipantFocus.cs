/*
 * Generates the Kismet bytecode for a camera shot that frames battle participants. It declares the
 * focus locals and stores the shot's settings as constants. It then emits runtime checks, a
 * measuring pass over the participants along the camera's right, up and forward axes, and the
 * arithmetic that turns those extents into a focal length and an aim point. The shot name picks
 * which steps are emitted and which camera events are sent through SeqBattleEvent. Every failed
 * check jumps to a shared return, and the list the builder collects as refs is handed back as the
 * dependencies.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UAssetAPI;
using UAssetAPI.CustomVersions;
using UAssetAPI.ExportTypes;
using UAssetAPI.FieldTypes;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.PropertyTypes.Structs;
using UAssetAPI.Unversioned;
using UAssetAPI.UnrealTypes;

public static partial class KismetTools
{
	/// <summary>
	/// The template must be a complete BTL_SEQUENCE_PARAMETER constant, which is checked before the
	/// events are built. addLocals decides whether the function may be given FUNC_HasDefaults here
	/// or must already carry it.
	/// </summary>
	private static KismetExpression[] ParticipantFocusCode(UAsset asset, Usmap m, FunctionExport fn, EX_StructConst template,
		JObject set, bool addLocals, out List<FPackageIndex> dependencies) {
		// The settings are validated before the builder resolves any import.
		ValidateParticipantFocus(set); var b = new NativeParticipantCamera { prefix = FocusPrefix, asset = asset, fn = fn, addLocals = addLocals, template = template, m = m, set = set };
		// The builder keeps this list as its refs, and it is returned unchanged as the
		// dependencies output.
		var refs = b.refs = new List<FPackageIndex>();
		b.eventClass = b.Cls("/Script/mucha", "CPP_BtlSequencerEvent");
		b.unitClass = b.Cls("/Script/mucha", "CPP_Unit");
		var cineClass = b.Cls("/Script/CinematicCamera", "CineCameraComponent");
		var filmClass = b.LS("/Script/CinematicCamera", "CameraFilmbackSettings");
		var lensClass = b.LS("/Script/CinematicCamera", "CameraLensSettings");
		var vectorClass = b.LS("/Script/CoreUObject", "Vector");
		var vector2Class = b.LS("/Script/CoreUObject", "Vector2D");
		var rotatorClass = b.LS("/Script/CoreUObject", "Rotator");
		b.valid = b.LC("/Script/Engine", "KismetSystemLibrary", "IsValid");
		var contains = b.LC("/Script/Engine", "KismetArrayLibrary", "Array_IsValidIndex");
		b.getter = b.LC("/Script/mucha", "CPP_BFL_Battle", AuraGetter);
		b.socketLocation = b.LC("/Script/Engine", "SceneComponent", "GetSocketLocation");
		b.socketExists = b.LC("/Script/Engine", "SceneComponent", "DoesSocketExist");
		b.capsuleRadius = b.LC("/Script/Engine", "CapsuleComponent", "GetScaledCapsuleRadius");
		b.capsuleHeight = b.LC("/Script/Engine", "CapsuleComponent", "GetScaledCapsuleHalfHeight");
		var defaultTransform = b.LC("/Script/mucha", "CPP_BtlCamera", "GetDefaultCameraTransform");
		var defaultFocus = b.LC("/Script/mucha", "CPP_BtlCamera", "GetDefaultCurrentFocalLength");
		b.getCine = b.LC("/Script/CinematicCamera", "CineCameraActor", "GetCineCameraComponent");
		var viewport = b.LC("/Script/UMG", "WidgetLayoutLibrary", "GetViewportSize");
		b.actorLocation = b.LC("/Script/Engine", "Actor", "K2_GetActorLocation");
		b.parameter = StageEventParameter(asset, fn);
		// The three participants shots set adjust, and a _pan or _zoom suffix sets pan or zoom.
		// targets_fit and every pan or zoom shot set fit, and every recognised shot except
		// destination sets targets. An unknown or missing name sets nothing.
		string shot = set.Value<string>("NativeParticipantCamera_Shot");
		bool adjust = shot == "participants" || shot == "participants_pan" || shot == "participants_zoom";
		bool destinationShot = shot == "destination";
		bool pan = shot == "targets_pan" || shot == "participants_pan";
		bool zoom = shot == "targets_zoom" || shot == "participants_zoom";
		bool target = pan || zoom;
		bool fit = shot == "targets_fit" || target;
		bool targets = shot == "targets" || adjust || fit; b.measureCaster = false; b.destinationShot = destinationShot; b.targetsShot = targets;
		// These are 4-byte integer locals. Index and Count drive the target loop and the final
		// check that something was measured.
		foreach (var n in new[] { "UnitId", "Frame", "Shot", "Index", "Count" }) b.Local(n, new FGenericProperty(), "IntProperty", 4);
		// These are 8-byte doubles: the FocusNumbers settings plus every intermediate of the
		// framing math, including the R/U/F projections and their running bounds.
		foreach (var n in FocusNumbers.Concat(new[] { "Aspect", "Sensor", "MinLens", "MaxLens", "DefaultLens", "Lens", "Depth", "Width", "Radius", "Height",
			"R", "U", "F", "MinR", "MaxR", "MinU", "MaxU", "MinF", "MaxF" })) b.Local(n, new FGenericProperty(), "DoubleProperty", 8);
		// Vectors and the rotator take 24 bytes (three doubles each), and the Vector2D viewport
		// takes 16.
		foreach (var n in new[] { "Origin", "Feet", "Head", "CameraLocation", "CameraScale", "Forward", "Right", "Up" }) b.Local(n,
			new FStructProperty { Struct = vectorClass }, "StructProperty", 24);
		b.Local("CameraRotation", new FStructProperty { Struct = rotatorClass }, "StructProperty", 24);
		b.Local("Viewport", new FStructProperty { Struct = vector2Class }, "StructProperty", 16);
		if (destinationShot) {
			b.Local("DestinationOffset", new FStructProperty { Struct = vectorClass }, "StructProperty", 24);
			b.Local("DestinationPart", new FGenericProperty(), "NameProperty", 8);
		}
		// The focus locals need initialized storage. A function that is not already marked
		// FUNC_HasDefaults, and may not be marked here, stops the build.
		if (addLocals) fn.FunctionFlags |= EFunctionFlags.FUNC_HasDefaults;
		if (!fn.FunctionFlags.HasFlag(EFunctionFlags.FUNC_HasDefaults))
			throw new InvalidDataException("NativeParticipantCamera requires initialized focus locals");
		var code = b.code = new List<KismetExpression> {
			b.Assign("UnitId", new EX_IntConst { Value = set.Value<int>("NativeParticipantCamera_UnitId") }),
			b.Assign("Frame", new EX_IntConst { Value = set.Value<int>("NativeParticipantCamera_Frame") }),
			b.Assign("Shot", new EX_IntConst { Value = pan ? adjust ? 7 : 5 : zoom ? adjust ? 8 : 6 : adjust ? 2 : destinationShot ? 3 : fit ? 4 : targets ? 1 : 0 })
		};
		// Each FocusNumbers value is read from its NativeParticipantCamera_ key and baked in as a
		// double constant, not read at run time.
		foreach (var n in FocusNumbers) code.Add(b.Assign(n, ew(set.Value<double>("NativeParticipantCamera_" + n))));
		// Only x and y of the destination offset are kept, with z forced to 0.
		if (destinationShot) { var o=(JObject)set["NativeParticipantCamera_DestinationOffset"];code.Add(b.Assign("DestinationOffset",new EX_VectorConst{Value=new FVector(o.Value<double>("x"), o.Value<double>("y"), 0)}));code.Add(b.Assign("DestinationPart",new EX_NameConst{Value=FName.FromString(b.asset,set.Value<string>("NativeParticipantCamera_DestinationPart"))}));}
		// Every guard adds its jump here, and all of them are patched to the shared return once
		// the code is complete.
		var exits = b.exits = new List<EX_JumpIfNot>();
		b.When(Call(b.valid, b.Parameter()), exits);
		b.When(Call(b.valid, b.Camera()), exits);
		b.When(Call(b.valid, b.Cine()), exits);
		// Index 0 being valid means at least one target exists.
		b.When(Call(contains, b.Targets(), new EX_IntZero()), exits);
		b.When(Call(b.valid, b.Caster()), exits);
		code.Add(b.Assign("Viewport", Call(viewport, b.Parameter())));
		b.Guard(b.Struct(b.L("Viewport"), vector2Class, "X")); b.Guard(b.Struct(b.L("Viewport"), vector2Class, "Y"));
		// A 1920 by 1080 viewport gives an Aspect of about 1.778.
		code.Add(b.Assign("Aspect", b.Div(b.Struct(b.L("Viewport"), vector2Class, "X"), b.Struct(b.L("Viewport"), vector2Class, "Y"))));
		code.Add(b.Assign("Sensor", b.Call("Conv_FloatToDouble", b.Struct(b.Member(b.Cine(), cineClass, "Filmback"), filmClass, "SensorWidth"))));
		b.Guard(b.L("Sensor"));
		// The lower lens bound is never below 8, so a minimum focal length of 4 yields a MinLens
		// of 8.
		code.Add(b.Assign("MinLens", b.Call("FMax", ew(8), b.Call("Conv_FloatToDouble", b.Struct(b.Member(b.Cine(), cineClass, "LensSettings"), lensClass, "MinFocalLength")))));
		code.Add(b.Assign("MaxLens", b.Call("Conv_FloatToDouble", b.Struct(b.Member(b.Cine(), cineClass, "LensSettings"), lensClass, "MaxFocalLength"))));
		code.Add(b.Assign("DefaultLens", b.Call("Conv_FloatToDouble", b.Fn(b.Camera(), defaultFocus))));
		b.Guard(b.L("DefaultLens"));
		// If MaxLens is below MinLens the code exits, because every later clamp assumes MinLens <=
		// MaxLens.
		b.When(b.Call("GreaterEqual_DoubleDouble", b.L("MaxLens"), b.L("MinLens")), exits);
		code.Add(b.Call("BreakTransform", b.Fn(b.Camera(), defaultTransform), b.L("CameraLocation"), b.L("CameraRotation"), b.L("CameraScale")));
		// Fit shots measure from the camera actor's location, and pan or zoom shots take the cine
		// component's current rotation, so the axes follow the live camera.
		if (fit) code.Add(b.Assign("CameraLocation", b.Fn(b.Camera(), b.actorLocation)));
		if (target) code.Add(b.Assign("CameraRotation", b.Fn(b.Cine(), b.LC("/Script/Engine", "SceneComponent", "K2_GetComponentRotation"))));
		foreach (var n in new[] { "Forward", "Right", "Up" }) code.Add(b.Assign(n, b.Call("Get" + n + "Vector", b.L("CameraRotation"))));
		// These are sentinel bounds: the first measured point replaces both the minimum and the
		// maximum of each axis.
		foreach (var n in new[] { "R", "U", "F" }) { code.Add(b.Assign("Min" + n, ew(1e12))); code.Add(b.Assign("Max" + n, ew(-1e12))); }
		code.Add(b.Assign("Index", new EX_IntZero())); code.Add(b.Assign("Count", new EX_IntZero()));
		// The caster pass is emitted with measureCaster set, and the flag is reset before the
		// regular passes.
		if (adjust) { b.measureCaster = true; b.Participants(); b.measureCaster = false; }
		var loop = b.Len(); EX_JumpIfNot ownerTest = null;
		if (targets) {
			// The loop starts here: while Index is a valid target index the body runs, Index grows
			// by one and the code jumps back. The test's false branch is patched to just past that
			// jump.
			ownerTest = new EX_JumpIfNot{BooleanExpression=Call(contains,b.Targets(),b.L("Index"))};code.Add(ownerTest);
			b.Participants();
			code.Add(b.Assign("Index", b.Call("Add_IntInt",b.L("Index"),new EX_IntConst{Value=1})));code.Add(new EX_Jump{CodeOffset=loop});ownerTest.CodeOffset=b.Len();
		} else
			b.Participants();
		// If no participant was counted the code exits, so the bounds still holding their
		// sentinels are never used.
		b.When(b.Call("Greater_IntInt", b.L("Count"), new EX_IntZero()), exits);
		// For example, a DefaultLens of 35 with a ZoomFactor of 1.5 gives 52.5, and with a MaxLens
		// of 50 this is clamped to 50.
		code.Add(b.Assign("Lens", b.Call("FMax", b.L("MinLens"), b.Call("FMin", b.L("MaxLens"), b.Mul(b.L("DefaultLens"), b.L("ZoomFactor"))))));
		// The distance to the nearest measured point along Forward has a floor of 100.
		code.Add(b.Assign("Depth", b.Call("FMax", ew(100), b.Sub(b.L("MinF"), b.Dot(b.L("CameraLocation"), b.L("Forward"))))));
		// Fitting runs when at least one point was counted in fit shots, but only when two or more
		// were counted in other shots.
		var fitJump = new EX_JumpIfNot{BooleanExpression=b.Call("Greater_IntInt",b.L("Count"),new EX_IntConst{Value=fit?0:1})};code.Add(fitJump);
		// The horizontal room left around CenterX, 5% from each edge, is doubled. CenterX 0.5
		// gives 0.9, and CenterX 0.8 gives 0.3.
		var margin = b.Mul(ew(2), b.Call("FMin", b.Sub(b.L("CenterX"), ew(0.05)), b.Sub(ew(0.95), b.L("CenterX"))));
		// Width is the world width the view must span: the larger of the right span over the
		// margin and the up span scaled by Aspect over HeightFraction, with a minimum of 1.
		code.Add(b.Assign("Width", b.Call("FMax", ew(1), b.Call("FMax",
			b.Div(b.Sub(b.L("MaxR"), b.L("MinR")), margin),
			b.Div(b.Mul(b.Sub(b.L("MaxU"), b.L("MinU")), b.L("Aspect")), b.L("HeightFraction"))))));
		// The focal length comes from sensor × distance / width and can only lower Lens. For
		// example, Sensor 36, Depth 1000 and Width 600 give 60, so a Lens of 50 stays 50.
		code.Add(b.Assign("Lens", b.Call("FMax", b.L("MinLens"), b.Call("FMin", b.L("Lens"), b.Div(b.Mul(b.L("Sensor"), b.L("Depth")), b.L("Width"))))));fitJump.CodeOffset=b.Len();
		// For targets_pan and targets_zoom, Lens is raised to at least 1.12 times the current
		// focal length, then capped at MaxLens.
		if (target && !adjust) code.Add(b.Assign("Lens", b.Call("FMin", b.L("MaxLens"), b.Call("FMax", b.L("Lens"), b.Mul(ew(1.12), b.Call("Conv_FloatToDouble", b.Fn(b.Camera(), b.LC("/Script/mucha", "CPP_BtlCamera", "GetCurrentFocalLength"))))))));
		code.Add(b.Assign("F",b.Mul(b.Add(b.L("MinF"),b.L("MaxF")),ew(0.5))));
		code.Add(b.Assign("Depth",b.Call("FMax",ew(100),b.Sub(b.L("F"),b.Dot(b.L("CameraLocation"),b.L("Forward"))))));
		// Width is the world width visible at Depth with the chosen Lens, the inverse of the
		// fitting formula.
		code.Add(b.Assign("Width", b.Div(b.Mul(b.L("Sensor"), b.L("Depth")), b.L("Lens"))));
		// CenterY is kept between 0.3 and 0.96 minus half of the up span's share of the view
		// height. When these conflict, 0.3 wins.
		if (target) code.Add(b.Assign("CenterY", b.Call("FMax", ew(0.3), b.Call("FMin", b.L("CenterY"), b.Sub(ew(0.96), b.Mul(ew(0.5), b.Div(b.Mul(b.Sub(b.L("MaxU"), b.L("MinU")), b.L("Aspect")), b.L("Width"))))))));
		// The aim point is shifted against the desired screen position. CenterX 0.6 with a Width
		// of 1000 moves R 100 below the middle of the span.
		code.Add(b.Assign("R", b.Sub(b.Mul(b.Add(b.L("MinR"), b.L("MaxR")), ew(0.5)), b.Mul(b.Sub(b.L("CenterX"), ew(0.5)), b.L("Width")))));
		code.Add(b.Assign("U", b.Sub(b.Mul(b.Add(b.L("MinU"), b.L("MaxU")), ew(0.5)), b.Mul(b.Sub(ew(0.5), b.L("CenterY")), b.Div(b.L("Width"), b.L("Aspect"))))));
		// The world point is rebuilt from its R, U and F components along the camera's orthonormal
		// axes.
		KismetExpression point = b.Call("Add_VectorVector", b.Call("Add_VectorVector", b.Call("Multiply_VectorFloat", b.L("Right"), b.L("R")), b.Call("Multiply_VectorFloat", b.L("Up"), b.L("U"))), b.Call("Multiply_VectorFloat", b.L("Forward"), b.L("F")));
		// The look-at location is given relative to the caster's actor location.
		KismetExpression delta = b.Call("Subtract_VectorVector", point, b.Fn(b.Caster(), b.actorLocation));
		// The template must be BTL_SEQUENCE_PARAMETER with exactly one value per schema property.
		// Otherwise the events cannot be built.
		b.props = SchemaProps(m, "BTL_SEQUENCE_PARAMETER"); if (StructName(b.asset,b.template.Struct) != "BTL_SEQUENCE_PARAMETER" || b.template.Value.Length != b.props.Count) throw new InvalidDataException("NativeParticipantCamera requires the complete native battle-event schema");
		var lookAt = b.Constant("CameraSetLookAtTarget", "Camera_SetLookAtTarget");
		lookAt.Value[b.Idx("Camera_SetLookAtTarget_AddLocation")] = delta;
		// The look-at event gets an Id of -1 and the caster-relative offset.
		SetPath(asset, m, lookAt, "Camera_SetLookAtTarget_Id", new JValue(-1));
		// Pan and zoom shots reuse the lookAt variable for an absolute view-location event, which
		// places the camera Depth units behind the point along Forward.
		if (target) { lookAt=b.Constant("CameraSetViewLocation","Camera_SetViewLocation");lookAt.Value[b.Idx("Camera_SetViewLocation_Location")]=b.Call("Subtract_VectorVector",point,b.Call("Multiply_VectorFloat",b.L("Forward"),b.L("Depth")));SetPath(asset,m,lookAt,"Camera_SetViewLocation_RelativeLocation",new JValue(false));}
		var zoomEvent = b.Constant("CameraSetZoomInOut", "Camera_SetZoomInOut");
		zoomEvent.Value[b.Idx("Camera_SetZoomInOut_Value")] = b.Call("Conv_DoubleToFloat", b.L("Lens"));
		SetPath(asset, m, zoomEvent, "Camera_SetZoomInOut_RelativeValue", new JValue(false));
		// Pan shots send only the view-location event, and zoom shots send only the zoom event.
		// All other shots send the look-at event and then the absolute zoom event.
		foreach (var evt in pan ? new[] { lookAt } : zoom ? new[] { zoomEvent } : new[] { lookAt, zoomEvent })
			code.Add(new EX_LocalVirtualFunction {
				VirtualFunctionName = FName.FromString(asset, "SeqBattleEvent"),
				Parameters = new KismetExpression[] { b.Parameter(), evt }
			});
		// Every guard lands on the return, so a failed check ends the function without sending an
		// event.
		var exit = b.Len(); foreach (var j in exits) j.CodeOffset = exit;
		code.Add(new EX_Return { ReturnExpression = new EX_Nothing() });
		code.Add(new EX_EndOfScript());
		dependencies = refs;
		return code.ToArray();
	}
}
