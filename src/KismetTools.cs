using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static CurveTools;
using static LocalizationTools;
using static TableTools;
using UAssetAPI;
using UAssetAPI.CustomVersions;
using UAssetAPI.ExportTypes;
using UAssetAPI.FieldTypes;
using UAssetAPI.IO;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.PropertyTypes.Structs;
using UAssetAPI.Unversioned;
using UAssetAPI.UnrealTypes;

public static partial class KismetTools
{
	private static KismetExpression[] ParticipantFocusCode(UAsset asset, Usmap m, FunctionExport fn, EX_StructConst template,
		JObject set, bool addLocals, out List<FPackageIndex> dependencies) {
		ValidateParticipantFocus(set); _asset = asset; _fn = fn; _addLocals = addLocals; _template = template; _m = m; _set = set;
		var refs = _refs = new List<FPackageIndex>();
		_eventClass = AssetImport("/Script/mucha", "CPP_BtlSequencerEvent");
		_unitClass = AssetImport("/Script/mucha", "CPP_Unit");
		var cineClass = AssetImport("/Script/CinematicCamera", "CineCameraComponent");
		var filmClass = ScriptStruct("/Script/CinematicCamera", "CameraFilmbackSettings");
		var lensClass = ScriptStruct("/Script/CinematicCamera", "CameraLensSettings");
		var vectorClass = ScriptStruct("/Script/CoreUObject", "Vector");
		var vector2Class = ScriptStruct("/Script/CoreUObject", "Vector2D");
		var rotatorClass = ScriptStruct("/Script/CoreUObject", "Rotator");
		_valid = Function("/Script/Engine", "KismetSystemLibrary", "IsValid");
		var contains = Function("/Script/Engine", "KismetArrayLibrary", "Array_IsValidIndex");
		_getter = Function("/Script/mucha", "CPP_BFL_Battle", AuraGetter);
		_socketLocation = Function("/Script/Engine", "SceneComponent", "GetSocketLocation");
		_socketExists = Function("/Script/Engine", "SceneComponent", "DoesSocketExist");
		_capsuleRadius = Function("/Script/Engine", "CapsuleComponent", "GetScaledCapsuleRadius");
		_capsuleHeight = Function("/Script/Engine", "CapsuleComponent", "GetScaledCapsuleHalfHeight");
		var defaultTransform = Function("/Script/mucha", "CPP_BtlCamera", "GetDefaultCameraTransform");
		var defaultFocus = Function("/Script/mucha", "CPP_BtlCamera", "GetDefaultCurrentFocalLength");
		_getCine = Function("/Script/CinematicCamera", "CineCameraActor", "GetCineCameraComponent");
		var viewport = Function("/Script/UMG", "WidgetLayoutLibrary", "GetViewportSize");
		_actorLocation = Function("/Script/Engine", "Actor", "K2_GetActorLocation");
		_parameter = StageEventParameter(asset, fn);
		string shot = set.Value<string>("NativeParticipantCamera_Shot");
		bool adjust = shot == "participants" || shot == "participants_pan" || shot == "participants_zoom";
		bool destinationShot = shot == "destination";
		bool pan = shot == "targets_pan" || shot == "participants_pan";
		bool zoom = shot == "targets_zoom" || shot == "participants_zoom";
		bool target = pan || zoom;
		bool fit = shot == "targets_fit" || target;
		bool targets = shot == "targets" || adjust || fit; _measureCaster = false; _destinationShot = destinationShot; _targetsShot = targets;
		foreach (var n in new[] { "UnitId", "Frame", "Shot", "Index", "Count" }) Local(n, new FGenericProperty(), "IntProperty", 4);
		foreach (var n in FocusNumbers.Concat(new[] { "Aspect", "Sensor", "MinLens", "MaxLens", "DefaultLens", "Lens", "Depth", "Width", "Radius", "Height",
			"R", "U", "F", "MinR", "MaxR", "MinU", "MaxU", "MinF", "MaxF" })) Local(n, new FGenericProperty(), "DoubleProperty", 8);
		foreach (var n in new[] { "Origin", "Feet", "Head", "CameraLocation", "CameraScale", "Forward", "Right", "Up" }) Local(n,
			new FStructProperty { Struct = vectorClass }, "StructProperty", 24);
		Local("CameraRotation", new FStructProperty { Struct = rotatorClass }, "StructProperty", 24);
		Local("Viewport", new FStructProperty { Struct = vector2Class }, "StructProperty", 16);
		if (destinationShot) {
			Local("DestinationOffset", new FStructProperty { Struct = vectorClass }, "StructProperty", 24);
			Local("DestinationPart", new FGenericProperty(), "NameProperty", 8);
		}
		if (addLocals) fn.FunctionFlags |= EFunctionFlags.FUNC_HasDefaults;
		if (!fn.FunctionFlags.HasFlag(EFunctionFlags.FUNC_HasDefaults))
			throw new InvalidDataException("NativeParticipantCamera requires initialized focus locals");
		code = new List<KismetExpression> {
			Ident("UnitId", new EX_IntConst { Value = set.Value<int>("NativeParticipantCamera_UnitId") }),
			Ident("Frame", new EX_IntConst { Value = set.Value<int>("NativeParticipantCamera_Frame") }),
			Ident("Shot", new EX_IntConst { Value = pan ? adjust ? 7 : 5 : zoom ? adjust ? 8 : 6 : adjust ? 2 : destinationShot ? 3 : fit ? 4 : targets ? 1 : 0 })
		};
		foreach (var n in FocusNumbers) code.Add(Ident(n, Number(set.Value<double>("NativeParticipantCamera_" + n))));
		if (destinationShot) { var o=(JObject)set["NativeParticipantCamera_DestinationOffset"];code.Add(Ident("DestinationOffset",new EX_VectorConst{Value=new FVector(o.Value<double>("x"), o.Value<double>("y"), 0)}));code.Add(Ident("DestinationPart",new EX_NameConst{Value=FName.FromString(_asset,set.Value<string>("NativeParticipantCamera_DestinationPart"))}));}
		exits = new List<EX_JumpIfNot>();
		Branch(Call(_valid, Self()), exits);
		Branch(Call(_valid, Camera()), exits);
		Branch(Call(_valid, CineComponent()), exits);
		Branch(Call(contains, Targets(), new EX_IntZero()), exits);
		Branch(Call(_valid, Caster()), exits);
		code.Add(Ident("Viewport", Call(viewport, Self())));
		ConvertD(Member(Ref("Viewport"), vector2Class, "X")); ConvertD(Member(Ref("Viewport"), vector2Class, "Y"));
		code.Add(Ident("Aspect", Division(Member(Ref("Viewport"), vector2Class, "X"), Member(Ref("Viewport"), vector2Class, "Y"))));
		code.Add(Ident("Sensor", Math("Conv_FloatToDouble", Member(Property(CineComponent(), cineClass, "Filmback"), filmClass, "SensorWidth"))));
		ConvertD(Ref("Sensor"));
		code.Add(Ident("MinLens", Math("FMax", Number(8), Math("Conv_FloatToDouble", Member(Property(CineComponent(), cineClass, "LensSettings"), lensClass, "MinFocalLength")))));
		code.Add(Ident("MaxLens", Math("Conv_FloatToDouble", Member(Property(CineComponent(), cineClass, "LensSettings"), lensClass, "MaxFocalLength"))));
		code.Add(Ident("DefaultLens", Math("Conv_FloatToDouble", Context(Camera(), defaultFocus))));
		ConvertD(Ref("DefaultLens"));
		Branch(Math("GreaterEqual_DoubleDouble", Ref("MaxLens"), Ref("MinLens")), exits);
		code.Add(Math("BreakTransform", Context(Camera(), defaultTransform), Ref("CameraLocation"), Ref("CameraRotation"), Ref("CameraScale")));
		if (fit) code.Add(Ident("CameraLocation", Context(Camera(), _actorLocation)));
		if (target) code.Add(Ident("CameraRotation", Context(CineComponent(), Function("/Script/Engine", "SceneComponent", "K2_GetComponentRotation"))));
		foreach (var n in new[] { "Forward", "Right", "Up" }) code.Add(Ident(n, Math("Get" + n + "Vector", Ref("CameraRotation"))));
		foreach (var n in new[] { "R", "U", "F" }) { code.Add(Ident("Min" + n, Number(1e12))); code.Add(Ident("Max" + n, Number(-1e12))); }
		code.Add(Ident("Index", new EX_IntZero())); code.Add(Ident("Count", new EX_IntZero()));
		if (adjust) { _measureCaster = true; Participants(); _measureCaster = false; }
		var loop = Label(); EX_JumpIfNot ownerTest = null;
		if (targets) {
			ownerTest = new EX_JumpIfNot{BooleanExpression=Call(contains,Targets(),Ref("Index"))};code.Add(ownerTest);
			Participants();
			code.Add(Ident("Index", Math("Add_IntInt",Ref("Index"),new EX_IntConst{Value=1})));code.Add(new EX_Jump{CodeOffset=loop});ownerTest.CodeOffset=Label();
		} else
			Participants();
		Branch(Math("Greater_IntInt", Ref("Count"), new EX_IntZero()), exits);
		code.Add(Ident("Lens", Math("FMax", Ref("MinLens"), Math("FMin", Ref("MaxLens"), Multiply(Ref("DefaultLens"), Ref("ZoomFactor"))))));
		code.Add(Ident("Depth", Math("FMax", Number(100), Subtract(Ref("MinF"), Dot(Ref("CameraLocation"), Ref("Forward"))))));
		var fitJump = new EX_JumpIfNot{BooleanExpression=Math("Greater_IntInt",Ref("Count"),new EX_IntConst{Value=fit?0:1})};code.Add(fitJump);
		var margin = Multiply(Number(2), Math("FMin", Subtract(Ref("CenterX"), Number(0.05)), Subtract(Number(0.95), Ref("CenterX"))));
		code.Add(Ident("Width", Math("FMax", Number(1), Math("FMax",
			Division(Subtract(Ref("MaxR"), Ref("MinR")), margin),
			Division(Multiply(Subtract(Ref("MaxU"), Ref("MinU")), Ref("Aspect")), Ref("HeightFraction"))))));
		code.Add(Ident("Lens", Math("FMax", Ref("MinLens"), Math("FMin", Ref("Lens"), Division(Multiply(Ref("Sensor"), Ref("Depth")), Ref("Width"))))));fitJump.CodeOffset=Label();
		if (target && !adjust) code.Add(Ident("Lens", Math("FMin", Ref("MaxLens"), Math("FMax", Ref("Lens"), Multiply(Number(1.12), Math("Conv_FloatToDouble", Context(Camera(), Function("/Script/mucha", "CPP_BtlCamera", "GetCurrentFocalLength"))))))));
		code.Add(Ident("F",Multiply(Add(Ref("MinF"),Ref("MaxF")),Number(0.5))));
		code.Add(Ident("Depth",Math("FMax",Number(100),Subtract(Ref("F"),Dot(Ref("CameraLocation"),Ref("Forward"))))));
		code.Add(Ident("Width", Division(Multiply(Ref("Sensor"), Ref("Depth")), Ref("Lens"))));
		if (target) code.Add(Ident("CenterY", Math("FMax", Number(0.3), Math("FMin", Ref("CenterY"), Subtract(Number(0.96), Multiply(Number(0.5), Division(Multiply(Subtract(Ref("MaxU"), Ref("MinU")), Ref("Aspect")), Ref("Width"))))))));
		code.Add(Ident("R", Subtract(Multiply(Add(Ref("MinR"), Ref("MaxR")), Number(0.5)), Multiply(Subtract(Ref("CenterX"), Number(0.5)), Ref("Width")))));
		code.Add(Ident("U", Subtract(Multiply(Add(Ref("MinU"), Ref("MaxU")), Number(0.5)), Multiply(Subtract(Number(0.5), Ref("CenterY")), Division(Ref("Width"), Ref("Aspect"))))));
		KismetExpression point = Math("Add_VectorVector", Math("Add_VectorVector", Math("Multiply_VectorFloat", Ref("Right"), Ref("R")), Math("Multiply_VectorFloat", Ref("Up"), Ref("U"))), Math("Multiply_VectorFloat", Ref("Forward"), Ref("F")));
		KismetExpression delta = Math("Subtract_VectorVector", point, Context(Caster(), _actorLocation));
		_props = SchemaProps(m, "BTL_SEQUENCE_PARAMETER"); if (StructName(_asset,_template.Struct) != "BTL_SEQUENCE_PARAMETER" || _template.Value.Length != _props.Count) throw new InvalidDataException("NativeParticipantCamera requires the complete native battle-event schema");
		var lookAt = Event("CameraSetLookAtTarget", "Camera_SetLookAtTarget");
		((KismetExpression[])((EX_StructConst)lookAt).Value)[Offset("Camera_SetLookAtTarget_AddLocation")] = delta;
		SetPath(asset, m, lookAt, "Camera_SetLookAtTarget_Id", new JValue(-1));
		if (target) { lookAt=Event("CameraSetViewLocation","Camera_SetViewLocation");((KismetExpression[])((EX_StructConst)lookAt).Value)[Offset("Camera_SetViewLocation_Location")]=Math("Subtract_VectorVector",point,Math("Multiply_VectorFloat",Ref("Forward"),Ref("Depth")));SetPath(asset,m,lookAt,"Camera_SetViewLocation_RelativeLocation",new JValue(false));}
		var zoomEvent = Event("CameraSetZoomInOut", "Camera_SetZoomInOut");
		((KismetExpression[])((EX_StructConst)zoomEvent).Value)[Offset("Camera_SetZoomInOut_Value")] = Math("Conv_DoubleToFloat", Ref("Lens"));
		SetPath(asset, m, zoomEvent, "Camera_SetZoomInOut_RelativeValue", new JValue(false));
		foreach (var evt in pan ? new[] { lookAt } : zoom ? new[] { zoomEvent } : new[] { lookAt, zoomEvent })
			code.Add(new EX_LocalVirtualFunction {
				VirtualFunctionName = FName.FromString(asset, "SeqBattleEvent"),
				Parameters = new KismetExpression[] { Self(), evt }
			});
		var exit = Label(); foreach (var j in exits) j.CodeOffset = exit;
		code.Add(new EX_Return { ReturnExpression = new EX_Nothing() });
		code.Add(new EX_EndOfScript());
		dependencies = refs;
		return code.ToArray();
	}
}
