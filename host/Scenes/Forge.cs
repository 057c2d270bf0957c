// The engine's part for the forge: the workshop scene the game was played in, assembled in code with blank placeholder
// art (cubes, lights, particle systems, silent clips). The player starts in the middle of the room facing the anvil;
// every station lies within the room's 3.2 m focus ray from there (turn the view with the mouse).
using System.Linq;
using ForgeTax.Merchant;
using UnityEngine;
using Kind = GPT6ForgeInteractable.Kind;

namespace ForgeTax.Host
{
    public static partial class Scenes
    {
        /// <summary>
        /// worldFont and worldText are set at the start of Forge and read by Label and
        /// AnvilReadout, so they must be assigned before any label is made.
        /// </summary>
        static Font worldFont;
        static Material worldText;
        /// <summary>
        /// Both templates live on the shelf and are cached for the run, so later loads of the scene
        /// reuse them.
        /// </summary>
        static GPT6Sword swordTemplate;
        static GameObject merchantTemplate;

        /// <summary>Scene "forge": the room (GPT6ForgeRoom and everything it references) and the player.</summary>
        static void Forge()
        {
            // The evolution set and the forge assets are registered by path before the room is
            // built.
            RegisterEvolutionSet();
            RegisterForgeAssets();
            worldFont = new Font("Forge world text");
            worldText = new Material(Shader.Find("GUI/Text Shader")) { name = "Forge world text" };
            // Materials are created anew on every load of this scene; only the templates are
            // shared.
            Material stone = Paint("Stone", new Color(.33f, .31f, .29f)), timber = Paint("Timber", new Color(.36f, .24f, .14f)),
                iron = Paint("Black iron", new Color(.16f, .16f, .17f), .85f), brass = Paint("Brass", new Color(.72f, .55f, .25f), .9f),
                paper = Paint("Paper", new Color(.86f, .81f, .68f)), slate = Paint("Slate", new Color(.1f, .1f, .11f)),
                ember = Paint("Ember", new Color(.4f, .12f, .03f), 0, new Color(1.6f, .45f, .08f)), sparks = Additive("Spark");

            // ---- player: body with the character controller, camera at eye height ----
            var playerGo = new GameObject("Player"); playerGo.SetActive(false);
            // A 1.8 m capsule with its centre at 0.9 m, so its bottom rests at the player's feet.
            var controller = playerGo.AddComponent<CharacterController>(); controller.height = 1.8f; controller.radius = .3f; controller.center = new Vector3(0, .9f, 0);
            var eye = new GameObject("Main Camera") { tag = "MainCamera" };
            // The camera is a child of the player at 1.72 m, so it moves with the body.
            eye.transform.SetParent(playerGo.transform, false); eye.transform.localPosition = new Vector3(0, 1.72f, 0);
            var view = eye.AddComponent<Camera>(); view.fieldOfView = 60; view.nearClipPlane = .03f; eye.AddComponent<AudioListener>();
            var player = playerGo.AddComponent<GPT6FirstPerson>(); player.view = view;

            // ---- the room: root of the workshop ----
            var roomGo = new GameObject("GPT6 Forge Room"); roomGo.SetActive(false);
            // The room and the player stay inactive until the end of Forge, so no component wakes
            // before every reference is assigned.
            var R = roomGo.transform;
            var room = roomGo.AddComponent<GPT6ForgeRoom>();
            room.player = player; room.view = view;
            room.interfaceFont = new Font("Forge interface");
            room.balance = ScriptableObject.CreateInstance<ForgeEnhancementBalance>(); room.balance.name = "Forge balance";
            // A blank 58 by 84 texture.
            room.mousePrompt = new Texture2D(58, 84) { name = "Mouse prompt" };

            // Shell: floor, walls (the back wall has the tribute window's opening), ceiling.
            var shell = At(R, "00 / SHELL", Vector3.zero);
            // The floor spans x -2.9 to 2.9 and z -2.25 to 2.45; the side walls stand at x ±2.85,
            // the front wall at z -2.2 and the back wall at z 2.35.
            Part(shell, "Floor", new Vector3(0, -.05f, .1f), new Vector3(5.8f, .1f, 4.7f), stone, true);
            Part(shell, "Ceiling", new Vector3(0, 3.05f, .1f), new Vector3(5.8f, .1f, 4.7f), timber, true);
            Part(shell, "Left wall", new Vector3(-2.85f, 1.5f, .1f), new Vector3(.1f, 3, 4.7f), stone, true);
            // Four thin courses at heights 0.7, 1.2, 1.7 and 2.2, just inside the left wall.
            for (int i = 0; i < 4; i++) Part(shell, "Side brick course", new Vector3(-2.79f, .7f + i * .5f, .1f), new Vector3(.02f, .06f, 4.6f), stone);
            Part(shell, "Right wall", new Vector3(2.85f, 1.5f, .1f), new Vector3(.1f, 3, 4.7f), stone, true);
            Part(shell, "Front wall", new Vector3(0, 1.5f, -2.2f), new Vector3(5.8f, 3, .1f), stone, true);
            // Four pieces cover the back wall: left x -2.8 to -0.3, right 1.6 to 2.8, and below
            // and above the gap. They leave an opening from x -0.3 to 1.6 and height 1.1 to 2.1.
            Part(shell, "Back wall", new Vector3(-1.55f, 1.5f, 2.35f), new Vector3(2.5f, 3, .1f), stone, true);
            Part(shell, "Back wall", new Vector3(2.2f, 1.5f, 2.35f), new Vector3(1.2f, 3, .1f), stone, true);
            Part(shell, "Back wall", new Vector3(.65f, .55f, 2.35f), new Vector3(1.9f, 1.1f, .1f), stone, true);
            Part(shell, "Back wall", new Vector3(.65f, 2.55f, 2.35f), new Vector3(1.9f, .9f, .1f), stone, true);

            // ---- 01 / ANVIL: the anvil, its socket and strike contact, the readout on its face, the work stand ----
            var anvil = At(R, "01 / ANVIL", new Vector3(0, 0, .85f));
            Station(anvil, Kind.Anvil, "모루", "달군 검을 올리고 망치질합니다.");
            Part(anvil, "Anvil foot", new Vector3(0, .08f, 0), new Vector3(.6f, .16f, .45f), iron, true);
            Part(anvil, "Anvil waist", new Vector3(0, .45f, 0), new Vector3(.34f, .6f, .28f), iron, true);
            Part(anvil, "Anvil head", new Vector3(0, .86f, 0), new Vector3(1.05f, .2f, .38f), iron, true);
            Part(anvil, "Anvil horn", new Vector3(.66f, .88f, 0), new Vector3(.3f, .12f, .16f), iron, true);
            // The socket's forward axis points straight up and its up axis along +x, so a sword
            // laid in it lies flat on the anvil head.
            room.anvilSocket = At(anvil, "Anvil socket", new Vector3(-.32f, .965f, 0), Quaternion.LookRotation(Vector3.up, Vector3.right));
            room.strikeContact = At(anvil, "Strike contact", new Vector3(.12f, .97f, 0));
            room.strikeSparks = Fx(anvil, "Strike sparks", new Vector3(.12f, .98f, 0), sparks, false);
            room.workStand = At(anvil, "Work stand", new Vector3(0, 0, -.8f));
            room.anvilDisplay = AnvilReadout(anvil, room, iron, brass);

            // ---- 02 / FURNACE: body, mouth (its up points into the fire), light, fire ----
            var furnace = At(R, "02 / FURNACE", new Vector3(-2.2f, 0, .7f));
            Station(furnace, Kind.Furnace, "화로", "검을 넣어 달굽니다.");
            Part(furnace, "Furnace body", new Vector3(0, .85f, 0), new Vector3(1.1f, 1.7f, 1.3f), stone, true);
            Part(furnace, "Coal bed", new Vector3(.53f, .95f, 0), new Vector3(.05f, .3f, .55f), ember, true);
            // A 90° turn about z sends the mouth's up axis to -x, back into the furnace body.
            room.furnaceMouth = At(furnace, "Furnace mouth", new Vector3(.56f, .95f, 0), Quaternion.Euler(0, 0, 90));
            // Point light of intensity 2.2 and range 4.5, just outside the furnace face.
            room.furnaceLight = Lamp(furnace, "Furnace light", new Vector3(.75f, .95f, 0), new Color(1f, .5f, .18f), 2.2f, 4.5f);
            Fx(furnace, "Furnace / fire", new Vector3(.45f, .9f, 0), sparks, true);
            Fx(furnace, "Furnace / slow ash plume", new Vector3(.3f, 1.5f, 0), sparks, true);
            Part(furnace, "Heat shimmer / furnace mouth only", new Vector3(.6f, 1.2f, 0), new Vector3(.01f, .35f, .5f), Additive("Heat shimmer"));

            var vent = At(R, "07 / FORGE VENT", new Vector3(-2.2f, 2.35f, .7f));
            Station(vent, Kind.Vent, "환기구", "연기가 빠져나가는 곳.");
            Part(vent, "Vent hood", Vector3.zero, new Vector3(1f, .5f, 1f), iron, true);

            // ---- 03 / TRIBUTE WINDOW: opening in the back wall, sill, bars, the dragon beyond ----
            var window = At(R, "03 / TRIBUTE WINDOW", new Vector3(.45f, 0, 2.46f));
            // Window root at x 0.45, so the sill and opening centre at world x 0.67, close to the
            // middle of the gap, which is at 0.65.
            Station(window, Kind.Window, "상납 창구", "용에게 바칠 검을 올려놓습니다. 빈손이면 마지막 검을 되가져옵니다.");
            Part(window, "Tribute sill", new Vector3(.22f, 1.065f, -.48f), new Vector3(1.5f, .1f, .66f), stone, true);
            var opening = At(window, "Tribute opening", new Vector3(.22f, 1.4f, -.42f));
            // A trigger reports overlaps without blocking; this one is 1.5 wide and 0.55 tall,
            // centred at height 1.4, inside the opening.
            var trigger = opening.gameObject.AddComponent<BoxCollider>(); trigger.size = new Vector3(1.5f, .55f, .5f); trigger.isTrigger = true;
            room.tributeMouth = At(window, "Tribute mouth", new Vector3(.22f, 1.2f, -.45f));
            // Bars at world x 0.15, 0.5, 0.85 and 1.2 reach from 1.625 to 2.075, and the crossbar
            // is at 1.62, so only the lower part of the opening under the crossbar is free.
            foreach (float x in new[] { -.3f, .05f, .4f, .75f }) Part(window, "Square-section iron bar", new Vector3(x, 1.85f, -.16f), new Vector3(.035f, .45f, .035f), iron, true);
            Part(window, "Security crossbar", new Vector3(.22f, 1.62f, -.16f), new Vector3(1.5f, .04f, .04f), iron, true);
            Part(window, "Pass-through lip", new Vector3(.22f, 1.12f, -.16f), new Vector3(1.5f, .02f, .06f), iron);
            room.dragon = Dragon(window, room, iron, ember, sparks);

            // ---- 04 / BELL: the bell the player rings to call the dragon ----
            var bell = At(R, "04 / BELL", new Vector3(2.0f, 0, 2.05f));
            Station(bell, Kind.Bell, "종", "상납을 마쳤으면 종을 칩니다.");
            Part(bell, "Bell bracket", new Vector3(0, 1.74f, .13f), new Vector3(.05f, .05f, .36f), iron);
            // The bell keeps its collider, so it can be found and clicked like the stations' solid
            // parts.
            room.bellButton = Part(bell, "Bell", new Vector3(0, 1.5f, 0), new Vector3(.22f, .16f, .22f), brass, true, PrimitiveType.Cylinder);
            // The bell lamp starts at intensity 0, and the meter is given a reference to it.
            var bellLight = Lamp(bell, "Bell lamp", new Vector3(0, 1.75f, -.15f), new Color(.3f, 1f, .4f), 0, 1.5f);

            // ---- 08 / TRIBUTE METER: required and delivered value beside the window ----
            var meterRoot = At(R, "08 / TRIBUTE METER", new Vector3(-.8f, 0, 2.28f));
            // Small labels use a character size near 0.002 and the two values are larger, 0.0085
            // and 0.012, all placed just in front of the board.
            Part(meterRoot, "Meter board", new Vector3(0, 1.75f, 0), new Vector3(.72f, .56f, .03f), slate);
            Label(meterRoot, "Required caption", new Vector3(-.32f, 1.88f, -.02f), "검 요구가치", .0018f, TextAnchor.MiddleLeft);
            var meter = meterRoot.gameObject.AddComponent<ForgeTributeMeter>();
            meter.room = room; meter.bellLight = bellLight;
            meter.requiredText = Label(meterRoot, "Required value", new Vector3(.32f, 1.8f, -.02f), "0", .0085f, TextAnchor.MiddleRight);
            Label(meterRoot, "Delivered caption", new Vector3(-.32f, 1.68f, -.02f), "올려놓은 가치", .0018f, TextAnchor.MiddleLeft);
            meter.currentText = Label(meterRoot, "Delivered value", new Vector3(.32f, 1.58f, -.02f), "0", .012f, TextAnchor.MiddleRight);
            // The ready lamp is a dim glass sphere with no collider.
            meter.lamp = Part(meterRoot, "Ready lamp", new Vector3(.3f, 1.96f, -.02f), Vector3.one * .04f, Paint("Lamp glass", new Color(.07f, .12f, .075f)), false, PrimitiveType.Sphere).GetComponent<Renderer>();

            // ---- 09 / LEDGER: round, quota and wallet ----
            var ledger = At(R, "09 / LEDGER", new Vector3(-1.6f, 0, 2.28f));
            Station(ledger, Kind.Ledger, "장부", "오늘의 요구가치와 소지금.");
            Part(ledger, "Ledger board", new Vector3(0, 1.55f, 0), new Vector3(.6f, .45f, .03f), timber, true);
            // The ledger text starts empty.
            room.ledgerText = Label(ledger, "Ledger text", new Vector3(-.27f, 1.7f, -.02f), "", .0022f, TextAnchor.UpperLeft, new Color(.2f, .14f, .08f));

            // ---- 10 / CALENDAR: the contract's page-a-day calendar ----
            var calendarRoot = At(R, "10 / CALENDAR", new Vector3(-2.3f, 0, 2.28f));
            Part(calendarRoot, "Calendar backing", new Vector3(0, 1.8f, .005f), new Vector3(.34f, .44f, .02f), timber);
            var calendar = calendarRoot.gameObject.AddComponent<ForgeRoundCalendar>();
            // Page, month and day are all handed to the calendar component.
            calendar.page = Part(calendarRoot, "Calendar page", new Vector3(0, 1.78f, -.01f), new Vector3(.3f, .36f, .005f), paper);
            calendar.month = Label(calendarRoot, "Calendar month", new Vector3(0, 1.92f, -.02f), "", .0022f, TextAnchor.MiddleCenter, new Color(.6f, .1f, .08f));
            calendar.day = Label(calendarRoot, "Calendar day", new Vector3(0, 1.76f, -.02f), "", .009f, TextAnchor.MiddleCenter, new Color(.12f, .1f, .08f));
            room.calendar = calendar;

            // ---- 11 / TICKET PAPER: the draw table beside the anvil ----
            var tickets = At(R, "11 / TICKET STAND", new Vector3(-.85f, 0, .7f), Quaternion.LookRotation(new Vector3(-.85f, 0, .7f)));
            // LookRotation of its own position points the stand's forward away from the origin,
            // where the player starts, so its -z face, where the labels sit, faces the player; the
            // supply table and relic desk are turned the same way.
            Part(tickets, "Ticket stand post", new Vector3(0, .5f, .05f), new Vector3(.06f, 1f, .06f), timber);
            // The sheet leans back 15° toward the viewer.
            var sheet = At(tickets, "Ticket paper", new Vector3(0, 1.15f, 0), Quaternion.Euler(-15, 0, 0));
            Part(sheet, "Ticket sheet", new Vector3(0, 0, .01f), new Vector3(.42f, .55f, .01f), paper);
            Label(sheet, "Ticket header", new Vector3(0, .23f, -.005f), "추 첨 표", .0035f, TextAnchor.MiddleCenter, new Color(.2f, .12f, .06f));
            var ticketPaper = sheet.gameObject.AddComponent<ForgeTicketPaper>();
            // Five rows, 0.065 apart, each coloured with the outcome colour of its index.
            ticketPaper.rows = Enumerable.Range(0, 5).Select(i =>
                Label(sheet, "Ticket row " + i, new Vector3(-.19f, .15f - i * .065f, -.005f), "", .0024f, TextAnchor.MiddleLeft, ForgeAnvilDisplay.OutcomeColor(i))).ToArray();
            Label(sheet, "Ticket legend", new Vector3(0, -.19f, -.005f), "× 지움    + 추가", .0018f, TextAnchor.MiddleCenter, new Color(.35f, .28f, .2f));
            Label(sheet, "Ticket note", new Vector3(0, -.24f, -.005f), "강화 위험은 모루 확률에 반영", .0016f, TextAnchor.MiddleCenter, new Color(.35f, .28f, .2f));
            room.ticketPaper = ticketPaper;

            // ---- 05 / FINISHED WEAPON RACK: on the left wall behind the player ----
            var rack = At(R, "05 / FINISHED WEAPON RACK", new Vector3(-2.72f, 0, -.95f), Quaternion.Euler(0, -90, 0));
            // A -90° turn about y sends the rack's +z to world -x, so the backboard sits against
            // the left wall and the -z side faces into the room.
            Part(rack, "Rack backboard", new Vector3(0, 1.35f, .05f), new Vector3(1.45f, 1.25f, .04f), timber);
            Part(rack, "Rack rail", new Vector3(0, .85f, -.04f), new Vector3(1.45f, .06f, .1f), timber);
            // Four slots, 0.35 apart, each with its index, its own collider, a hook and a socket;
            // the captions hang from the rack itself, below each slot.
            room.rackSlots = Enumerable.Range(0, 4).Select(i =>
            {
                var slot = At(rack, "Rack slot " + (i + 1), new Vector3(-.52f + i * .35f, 1.35f, -.08f));
                var r = slot.gameObject.AddComponent<GPT6WeaponRackSlot>(); r.index = i;
                var box = slot.gameObject.AddComponent<BoxCollider>(); box.size = new Vector3(.3f, 1.1f, .14f);
                Part(slot, "Rack hook", new Vector3(0, -.45f, .02f), new Vector3(.12f, .03f, .06f), iron);
                r.socket = At(slot, "Rack socket", new Vector3(0, -.5f, -.02f));
                r.caption = Label(rack, "Rack caption " + (i + 1), new Vector3(-.52f + i * .35f, .72f, -.1f), "", .0018f);
                return r;
            }).ToArray();

            // ---- 13 / SUPPLY TABLE: where issued and bought swords are laid down ----
            var table = At(R, "13 / SUPPLY TABLE", new Vector3(-1.25f, 0, -.55f), Quaternion.LookRotation(new Vector3(-1.25f, 0, -.55f)));
            Part(table, "Supply tabletop", new Vector3(0, .78f, 0), new Vector3(1.4f, .05f, .85f), timber, true);
            foreach (var (x, z) in new[] { (-.62f, -.36f), (.62f, -.36f), (-.62f, .36f), (.62f, .36f) }) Part(table, "Table leg", new Vector3(x, .38f, z), new Vector3(.06f, .76f, .06f), timber);
            // Eight points in two rows of four: indices 0 to 3 at z -0.18, on the player's side,
            // and 4 to 7 at z 0.18; x runs -0.5, -0.17, 0.16 and 0.49.
            room.supplyPoints = Enumerable.Range(0, 8).Select(i => At(table, "Supply point " + (i + 1), new Vector3(-.5f + (i % 4) * .33f, .81f, i < 4 ? -.18f : .18f))).ToArray();

            // ---- 06 / RELIC DESK: the eight owned relics ----
            var desk = At(R, "06 / RELIC DESK", new Vector3(1.5f, 0, -1.1f), Quaternion.LookRotation(new Vector3(1.5f, 0, -1.1f)));
            Part(desk, "Desk tabletop", new Vector3(0, .78f, 0), new Vector3(1.3f, .05f, .62f), timber, true);
            Part(desk, "Desk body", new Vector3(0, .38f, .05f), new Vector3(1.2f, .74f, .5f), timber);
            // Eight desk slots in two rows of four, 0.3 apart, each with an index and a relic
            // station.
            room.deskSlots = Enumerable.Range(0, 8).Select(i =>
                ItemSlot(desk, i, false, new Vector3(-.45f + (i % 4) * .3f, .81f, i < 4 ? -.13f : .13f), new Vector3(.26f, .08f, .2f),
                    "유물", "상점의 유물은 사고, 선반의 유물은 버립니다.", brass)).ToArray();

            // ---- 12 / RELIC VENDING: shop windows, credit counter, sword intake, red reroll button ----
            var machine = At(R, "12 / RELIC VENDING", new Vector3(2.35f, 0, .5f), Quaternion.Euler(0, 90, 0));
            // A 90° turn about y sends +z to world +x, so the machine's -z front, where slots and
            // labels sit, faces into the room.
            var vending = machine.gameObject.AddComponent<ForgeRelicVending>();
            vending.room = room;
            Part(machine, "Vending cabinet", new Vector3(0, .95f, 0), new Vector3(.95f, 1.9f, .7f), Paint("Enamel", new Color(.35f, .12f, .1f)), true);
            Label(machine, "Vending sign", new Vector3(0, 1.98f, -.37f), "유물 상점", .0045f, TextAnchor.MiddleCenter, new Color(1f, .86f, .5f));
            // Three shop slots across the front, 0.28 apart; each price icon sits under its slot.
            room.shopSlots = Enumerable.Range(0, 3).Select(i =>
                ItemSlot(machine, i, true, new Vector3(-.28f + i * .28f, 1.42f, -.37f), new Vector3(.25f, .3f, .06f),
                    "유물", "상점의 유물은 사고, 선반의 유물은 버립니다.", brass)).ToArray();
            vending.priceIcons = Enumerable.Range(0, 3).Select(i => Part(machine, "Price icon " + (i + 1), new Vector3(-.36f + i * .28f, 1.14f, -.37f), Vector3.one * .03f, brass).gameObject).ToArray();
            vending.creditText = Label(machine, "Credit counter", new Vector3(-.22f, 1.72f, -.37f), "00", .006f, TextAnchor.MiddleCenter, new Color(.88f, .81f, .63f));
            vending.rerollText = Label(machine, "Reroll price", new Vector3(.22f, .75f, -.37f), "", .0025f);
            var button = At(machine, "Reroll button", new Vector3(.22f, .9f, -.38f));
            Station(button, Kind.Reroll, "새로고침", "골드를 내고 유물 진열을 바꿉니다.");
            Part(button, "Red rocker", Vector3.zero, new Vector3(.14f, .12f, .05f), Paint("Red button", new Color(.8f, .06f, .04f), 0, new Color(.4f, .02f, .01f)));
            // The rocker is not solid, so the button gets its own collider to be reachable.
            var reach = button.gameObject.AddComponent<BoxCollider>(); reach.size = new Vector3(.24f, .2f, .08f);
            vending.redButton = button;
            var intake = At(machine, "Sword intake", new Vector3(-.2f, .92f, -.45f));
            Station(intake, Kind.SwordDeposit, "검 투입구", "검 한 자루에 검 크레딧 하나.");
            Part(intake, "Intake bowl", Vector3.zero, new Vector3(.36f, .1f, .24f), brass, true);
            vending.intake = intake;
            room.vending = vending;

            // ---- 14 / MERCHANT WALL: the ghost merchant passes through the front wall ----
            var merchantRoot = At(R, "14 / MERCHANT WALL", new Vector3(-.3f, 0, -2.15f));
            // Stands at the front wall; its figure is cloned from the shared merchant template.
            var merchant = merchantRoot.gameObject.AddComponent<ForgeGhostMerchant>();
            merchant.room = room; merchant.merchantPrefab = MerchantTemplate();
            merchant.spectralInk = Additive("Spectral ink"); merchant.moteMaterial = Additive("Merchant motes");
            room.merchant = merchant;

            // ---- lights, atmosphere, audio ----
            var lights = At(R, "15 / LIGHTS", Vector3.zero);
            var lamp = At(lights, "Hanging lamp", new Vector3(0, 2.6f, .5f));
            Part(lamp, "Lamp shade", Vector3.zero, new Vector3(.3f, .15f, .3f), iron, false, PrimitiveType.Cylinder);
            var lampLight = Lamp(lamp, "Lamp light", new Vector3(0, -.15f, 0), new Color(1f, .8f, .55f), 1.3f, 7);
            var deskLight = Lamp(lights, "Desk candle", new Vector3(1.5f, 1.1f, -1.1f), new Color(1f, .7f, .4f), .6f, 2.5f);
            Lamp(lights, "Window cold light", new Vector3(.67f, 1.8f, 2.6f), new Color(.5f, .6f, .8f), .5f, 3);
            var atmosphere = lights.gameObject.AddComponent<ForgeWorkshopAtmosphere>();
            // The levels are copied from the lights' start-up intensities, 1.3 and 0.6, and kept
            // in the same order as the lights.
            atmosphere.room = room; atmosphere.practicals = new[] { lampLight, deskLight }; atmosphere.levels = new[] { lampLight.intensity, deskLight.intensity };
            atmosphere.instrument = lamp;

            var audio = At(R, "Audio", Vector3.zero).gameObject.AddComponent<GPT6ForgeAudio>();
            audio.anvil = anvil; audio.furnace = furnace; audio.player = player;
            // The clips are silent and only give the sounds their lengths.
            audio.heatingClip = Silence("Heating hiss", 1.2f); audio.fireplaceLoop = Silence("Fireplace loop", 4);
            room.sound = audio;

            // The sword template is shared across loads.
            room.swordPrefab = SwordTemplate();

            // Unity wakes a loaded scene as a whole: the player first, then the room and everything under it.
            playerGo.SetActive(true);
            // The player becomes active first, then the room with everything built under it.
            roomGo.SetActive(true);
        }

        // ---- the anvil's readout: face plate, labels, five outcome tiles and the probability bar ----
        static ForgeAnvilDisplay AnvilReadout(Transform anvil, GPT6ForgeRoom room, Material iron, Material brass)
        {
            // The readout stays inactive while its fields are filled and is switched on at the
            // end. Text lies at z -0.071, ahead of the separators (-0.058), the segments (-0.065)
            // and the face plate's front at -0.05, so text is drawn in front.
            var head = At(anvil, "Anvil readout", new Vector3(0, .5f, -.3f));
            head.gameObject.SetActive(false);
            var display = head.gameObject.AddComponent<ForgeAnvilDisplay>();
            display.room = room; display.worldFont = worldFont; display.worldTextMaterial = worldText;
            display.fragmentMaterial = Paint("Break fragment steel", new Color(.5f, .52f, .54f), .8f);
            Part(head, "Face plate", new Vector3(0, -.01f, -.02f), new Vector3(1.36f, .58f, .06f), iron, true);
            display.gradeText = Label(head, "Grade", new Vector3(.61f, .216f, -.071f), "—", .0062f, TextAnchor.MiddleRight);
            display.valueText = Label(head, "Value", new Vector3(.6f, .102f, -.071f), "— G", .007f, TextAnchor.MiddleRight);
            display.resultText = Label(head, "Result", new Vector3(-.6f, .012f, -.071f), "", .00305f, TextAnchor.MiddleLeft);
            display.streakText = Label(head, "Frenzy charge", new Vector3(.6f, .012f, -.071f), "", .0025f, TextAnchor.MiddleRight);
            display.contextText = Label(head, "Context", new Vector3(-.6f, -.04f, -.071f), "", .00235f, TextAnchor.MiddleLeft);
            Label(head, "Grade caption", new Vector3(.3f, .216f, -.071f), "", .00225f, TextAnchor.MiddleLeft);
            Label(head, "Value caption", new Vector3(-.6f, .102f, -.071f), "상납 가치", .00225f, TextAnchor.MiddleLeft);
            Part(head, "Header separator", new Vector3(0, .16f, -.058f), new Vector3(1.26f, .004f, .002f), brass);
            Part(head, "Results rule", new Vector3(0, .047f, -.058f), new Vector3(1.26f, .004f, .002f), brass);
            // Outcome order 0 to 4 matches ForgeAnvilDisplay.OutcomeColor for tiles, segments and
            // ticket rows.
            string[] outcomes = { "파괴", "손상", "유지", "성공", "대성공" };
            display.tiles = Enumerable.Range(0, 5).Select(i =>
            {
                // Five tiles at x -0.52, -0.26, 0, 0.26 and 0.52.
                var root = At(head, "Tile " + outcomes[i], new Vector3(-.52f + i * .26f, -.15f, 0));
                return new ForgeProbabilityTile
                {
                    root = root,
                    accent = Part(root, "Tile accent", new Vector3(0, 0, -.055f), new Vector3(.24f, .09f, .008f), Paint("Tile " + i, ForgeAnvilDisplay.OutcomeColor(i) * .6f)).GetComponent<Renderer>(),
                    label = Label(root, "Tile label", new Vector3(0, .02f, -.071f), outcomes[i], .0024f),
                    percent = Label(root, "Tile percent", new Vector3(0, -.022f, -.071f), "—", .0032f),
                };
            }).ToArray();
            // All five segments start at the same spot and the same size.
            display.probabilitySegments = Enumerable.Range(0, 5).Select(i =>
                Part(head, "Probability segment " + i, new Vector3(0, -.257f, -.065f), new Vector3(.2f, .009f, .002f), Paint("Segment " + i, ForgeAnvilDisplay.OutcomeColor(i)))).ToArray();
            head.gameObject.SetActive(true);
            return display;
        }

        // ---- the dragon beyond the window: claw, eye, fire, debris, lights, voice clips ----
        static ForgeDragonTribute Dragon(Transform window, GPT6ForgeRoom room, Material iron, Material ember, Material sparks)
        {
            // The claw pivot is at height 1.2 and the claw 1.65 further along z, behind the back
            // wall: about world z 4.11 against the wall at 2.35.
            var root = At(window, "Dragon", Vector3.zero);
            var dragon = root.gameObject.AddComponent<ForgeDragonTribute>();
            dragon.room = room;
            var scale = Paint("Dragon scale", new Color(.12f, .09f, .08f), .3f);
            var pivot = At(root, "Claw pivot", new Vector3(0, 1.2f, 0));
            var claw = At(pivot, "Dragon claw", new Vector3(.12f, -.006f, 1.65f));
            var hand = claw.gameObject.AddComponent<ForgeDragonHand>();
            hand.wrist = At(claw, "Wrist", Vector3.zero);
            Part(hand.wrist, "Forearm", new Vector3(0, .02f, .45f), new Vector3(.26f, .2f, .7f), scale);
            Part(hand.wrist, "Palm", new Vector3(0, 0, 0), new Vector3(.3f, .09f, .24f), scale);
            hand.fingers = new Transform[4]; hand.tips = new Transform[4];
            for (int i = 0; i < 4; i++)
            {
                // Finger offsets are (i - 1.5) * 0.075: -0.1125, -0.0375, 0.0375 and 0.1125,
                // spread evenly about the wrist's centre line; each finger and talon reaches
                // toward -z, into the room.
                var finger = hand.fingers[i] = At(hand.wrist, "Finger " + (i + 1), new Vector3((i - 1.5f) * .075f, 0, -.12f));
                Part(finger, "Finger bone", new Vector3(0, 0, -.07f), new Vector3(.04f, .04f, .14f), scale);
                hand.tips[i] = At(finger, "Talon " + (i + 1), new Vector3(0, 0, -.14f));
                Part(hand.tips[i], "Talon", new Vector3(0, -.01f, -.04f), new Vector3(.025f, .03f, .08f), iron);
            }
            dragon.claw = claw;

            // The eye starts at the stare position and scale defined by ForgeDragonEye.
            var eye = At(root, "Dragon eye", ForgeDragonEye.StareLocalPosition);
            dragon.eye = eye; eye.localScale = ForgeDragonEye.StareScale;
            Part(eye, "Eye socket scales", new Vector3(0, 0, .05f), new Vector3(1.1f, .5f, .1f), scale);
            var surface = At(eye, "Eye surface", Vector3.zero);
            // The iris is a quad at 46% height with no collider, in ember material.
            var iris = GameObject.CreatePrimitive(PrimitiveType.Quad); iris.name = "Iris radial tissue";
            Object.DestroyImmediate(iris.GetComponent<Collider>());
            iris.transform.SetParent(surface, false); iris.transform.localScale = new Vector3(1, .46f, 1);
            iris.GetComponent<MeshRenderer>().sharedMaterial = ember;
            dragon.eyeSurface = surface;
            // The eye light and the fire light both start at intensity 0.
            dragon.eyeLight = Lamp(eye, "Eye light", new Vector3(0, 0, -.4f), new Color(1f, .45f, .1f), 0, 2.5f);
            dragon.fireLight = Lamp(root, "Dragon fire light", new Vector3(.2f, 1.5f, -.6f), new Color(1f, .42f, .1f), 0, 5);
            // Breath, flames and debris are created stopped and cleared.
            dragon.breath = Fx(root, "Dragon breath", new Vector3(0, 1.45f, .6f), sparks, false);
            dragon.roomFlames = Fx(root, "Room flames", new Vector3(.2f, 1f, -1.2f), sparks, false);
            dragon.debris = Fx(root, "Wall debris", new Vector3(-.6f, 2.2f, -.25f), Paint("Debris", new Color(.3f, .28f, .26f)), false);
            dragon.scrapeClip = Silence("Dragon scrape", .8f); dragon.growlClip = Silence("Dragon growl", 2.4f);
            dragon.slamClip = Silence("Dragon wall slam", 1.6f); dragon.breathClip = Silence("Dragon breath", 2);
            return dragon;
        }

        /// <summary>A relic shelf slot (desk or shop): GPT6ItemSlot, its Relic station and collider, caption, strip, emblem.</summary>
        static GPT6ItemSlot ItemSlot(Transform parent, int index, bool shop, Vector3 position, Vector3 size, string label, string description, Material brass)
        {
            // Each slot carries its index twice, on the item slot and on its relic station.
            var go = At(parent, (shop ? "Shop slot " : "Desk slot ") + (index + 1), position);
            var slot = go.gameObject.AddComponent<GPT6ItemSlot>(); slot.index = index; slot.shop = shop;
            Station(go, Kind.Relic, label, description).relicIndex = index;
            // A desk box is raised by half its height so it sits on the tabletop; a shop box is
            // centred on the window.
            var box = go.gameObject.AddComponent<BoxCollider>(); box.size = size; box.center = shop ? Vector3.zero : new Vector3(0, size.y / 2, 0);
            // Shop slots get an upright glass pane, desk slots a flat plinth.
            Part(go, shop ? "Shop window glass" : "Relic plinth", shop ? new Vector3(0, 0, .02f) : Vector3.zero, shop ? new Vector3(size.x, size.y, .01f) : new Vector3(size.x, .01f, size.z), Paint(shop ? "Window glass" : "Felt", shop ? new Color(.2f, .25f, .28f) : new Color(.16f, .2f, .14f)));
            slot.selectionStrip = Part(go, "Selection strip", shop ? new Vector3(0, -size.y / 2 - .01f, -.01f) : new Vector3(0, .006f, -size.z / 2 + .01f), new Vector3(size.x * .9f, .01f, .01f), brass).GetComponent<Renderer>();
            slot.caption = Label(go, "Caption", shop ? new Vector3(0, -size.y / 2 - .06f, -.01f) : new Vector3(0, .012f, -size.z / 2 - .02f), "", .0018f);
            // Desk captions tilt 60° to be readable on the tabletop.
            if (!shop) slot.caption.transform.localRotation = Quaternion.Euler(60, 0, 0);
            slot.emblem = Label(go, "Emblem", shop ? new Vector3(0, size.y / 2 - .03f, -.01f) : new Vector3(0, .1f, 0), "", .0016f);
            return slot;
        }

        /// <summary>The sword every issued, bought and spawned sword is cloned from: GPT6Sword with a steel blade and a Rigidbody.</summary>
        static GPT6Sword SwordTemplate()
        {
            // Built once and reused; the collider spans 0 to 1.1 in height, and the Rigidbody
            // gives the sword 1.4 kg of physics.
            if (swordTemplate) return swordTemplate;
            var go = new GameObject("GPT6 Sword"); go.transform.SetParent(PrefabShelf(), false);
            var steel = Part(go.transform, "Steel", new Vector3(0, .68f, 0), new Vector3(.065f, .84f, .018f), Paint("Sword steel", new Color(.48f, .52f, .53f), .8f));
            // The guard shares the blade's material.
            Part(go.transform, "Guard", new Vector3(0, .25f, 0), new Vector3(.25f, .035f, .05f), steel.GetComponent<Renderer>().sharedMaterial);
            Part(go.transform, "Grip", new Vector3(0, .12f, 0), new Vector3(.03f, .22f, .03f), Paint("Grip leather", new Color(.24f, .15f, .08f)));
            var box = go.AddComponent<BoxCollider>(); box.center = new Vector3(0, .55f, 0); box.size = new Vector3(.25f, 1.1f, .05f);
            var body = go.AddComponent<Rigidbody>(); body.mass = 1.4f;
            var sword = go.AddComponent<GPT6Sword>(); sword.steel = steel.GetComponent<Renderer>(); sword.body = body;
            return swordTemplate = sword;
        }

        /// <summary>The ghost merchant's figure (ForgeGhostMerchant.merchantPrefab): robe, hood, lantern with its flame.</summary>
        static GameObject MerchantTemplate()
        {
            // Built once and reused: robe and hood keep their colliders, the flame has none, and a
            // point light sits in the lantern.
            if (merchantTemplate) return merchantTemplate;
            var go = new GameObject("Ghost merchant"); go.transform.SetParent(PrefabShelf(), false);
            var robe = Paint("Ghost robe", new Color(.2f, .45f, .5f), 0, new Color(.05f, .2f, .22f));
            Part(go.transform, "Robe", new Vector3(0, .75f, 0), new Vector3(.6f, .75f, .45f), robe, true, PrimitiveType.Capsule);
            Part(go.transform, "Hood", new Vector3(0, 1.62f, 0), Vector3.one * .34f, robe, true, PrimitiveType.Sphere);
            var lantern = At(go.transform, "Lantern", new Vector3(.35f, 1f, -.15f));
            Part(lantern, "Lantern flame", Vector3.zero, Vector3.one * .08f, Paint("Lantern flame", new Color(1f, .5f, .15f), 0, new Color(2f, .7f, .2f)), false, PrimitiveType.Sphere);
            Lamp(lantern, "Lantern glow", Vector3.zero, new Color(1f, .45f, .12f), 2.4f, 2.5f);
            lantern.gameObject.AddComponent<GhostLanternFlame>();
            var looks = go.AddComponent<GhostMerchantAppearance>(); looks.spectral = true;
            return merchantTemplate = go;
        }

        /// <summary>Assets the game loads by path that JSON cannot hold: shaders, the universal font, the relic models
        /// (every item id and visual, plus the ward charm) and the dragon's tail. Registered once per run.</summary>
        static bool forgeAssets;
        /// <summary>
        /// Runs once per run, and each path is registered only if nothing is loadable there yet.
        /// </summary>
        static void RegisterForgeAssets()
        {
            if (forgeAssets) return;
            forgeAssets = true;
            foreach (var (path, shader) in new[] { ("Forge/InteractionOutline", "ForgeTax/InteractionOutline"), ("Forge/InteractionMask", "ForgeTax/InteractionMask"),
                ("Forge/DragonEye", "ForgeTax/DragonEye"), ("Forge/TemperedMetal", "ForgeTax/TemperedMetal") })
                if (!Resources.Load<Shader>(path)) Resources.Register(path, Shader.Find(shader));
            if (!Resources.Load<Font>("Forge/Fonts/Universal")) Resources.Register("Forge/Fonts/Universal", new Font("Universal"));
            // Every item's id and its visual name, plus "ward"; empty names are dropped and
            // duplicates kept once.
            var ids = ForgeEconomy.Data.items.SelectMany(i => new[] { i.id, i.visual }).Append("ward").Where(id => !string.IsNullOrEmpty(id)).Distinct();
            foreach (var id in ids) if (!Resources.Load<GameObject>("Forge/Relics/" + id)) Resources.Register("Forge/Relics/" + id, Relic(id));
            if (!Resources.Load<GameObject>("Forge/DragonTail")) Resources.Register("Forge/DragonTail", Tail());
        }

        static GameObject Relic(string id)
        {
            var go = new GameObject("Relic / " + id); go.transform.SetParent(PrefabShelf(), false);
            // A string hash: start at 17, multiply by 31 and add each character, wrapping on
            // overflow, then keep the low 16 bits, so h is never negative. For "a": 17 * 31 + 97 =
            // 624.
            int h = id.Aggregate(17, (a, c) => a * 31 + c) & 0xffff;
            // Three base-7 digits of h pick channels from 0.35 to 0.83 in steps of 0.08. For h =
            // 624: 624 % 7 = 1 gives red 0.43; 89 % 7 = 5 gives green 0.75; 12 % 7 = 5 gives blue
            // 0.75.
            var color = new Color(.35f + h % 7 * .08f, .35f + h / 7 % 7 * .08f, .35f + h / 49 % 7 * .08f);
            // An even h gives a cube and an odd h a sphere; 624 gives a cube.
            var body = Part(go.transform, "Relic body", new Vector3(0, .05f, 0), new Vector3(.08f, .1f, .08f), Paint("Relic " + id, color, .6f), true, h % 2 == 0 ? PrimitiveType.Cube : PrimitiveType.Sphere);
            // Only these three ids get a reactive visual, with the body as its moving part and no
            // rotors or charges.
            if (id == "grudge" || id == "rage" || id == "bellows")
            {
                var reactive = go.AddComponent<ForgeReactiveRelicVisual>(); reactive.relicId = id; reactive.moving = body;
                reactive.rotors = new Transform[0]; reactive.charges = new Transform[0];
            }
            return go;
        }

        static GameObject Tail()
        {
            var go = new GameObject("Dragon tail"); go.transform.SetParent(PrefabShelf(), false);
            // The three materials follow the mesh's order: scale, plate, spine.
            go.AddComponent<MeshFilter>().sharedMesh = ForgeDragonTailMesh.Build();
            var scale = Paint("Tail scale", new Color(.13f, .1f, .09f), .3f);
            go.AddComponent<MeshRenderer>().sharedMaterials = new[] { scale, Paint("Tail plate", new Color(.2f, .15f, .12f), .4f), Paint("Tail spine", new Color(.5f, .45f, .38f)) };
            var box = go.AddComponent<BoxCollider>(); box.size = new Vector3(5, .8f, .8f);
            return go;
        }

        // ---- placeholder building blocks ----

        static Transform At(Transform parent, string name, Vector3 position, Quaternion? rotation = null)
        {
            // An empty transform, its pose set in the parent's local space; no rotation means
            // identity.
            var t = new GameObject(name).transform; t.SetParent(parent, false);
            t.localPosition = position; t.localRotation = rotation ?? Quaternion.identity; return t;
        }

        /// <summary>A placeholder solid; <paramref name="solid"/> keeps its collider (stations, walls, floor).</summary>
        static Transform Part(Transform parent, string name, Vector3 position, Vector3 size, Material material, bool solid = false, PrimitiveType type = PrimitiveType.Cube)
        {
            var go = GameObject.CreatePrimitive(type); go.name = name;
            // Only solid parts keep their collider, as walls, floor and stations need.
            if (!solid) Object.DestroyImmediate(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false); go.transform.localPosition = position; go.transform.localScale = size;
            go.GetComponent<MeshRenderer>().sharedMaterial = material; return go.transform;
        }

        static GPT6ForgeInteractable Station(Transform t, Kind kind, string label, string description)
        {
            var s = t.gameObject.AddComponent<GPT6ForgeInteractable>();
            // An empty accent array rather than none.
            s.kind = kind; s.label = label; s.description = description; s.accents = new Renderer[0];
            return s;
        }

        static TextMesh Label(Transform parent, string name, Vector3 position, string text, float size, TextAnchor anchor = TextAnchor.MiddleCenter, Color? color = null)
        {
            var go = new GameObject(name); go.transform.SetParent(parent, false); go.transform.localPosition = position;
            var t = go.AddComponent<TextMesh>();
            // Font size 100 with a tiny character size scales glyphs down to metres: size 0.0018
            // is for small captions and 0.012 for the largest number.
            t.text = text; t.font = worldFont; t.fontSize = 100; t.characterSize = size; t.anchor = anchor; t.color = color ?? Color.white;
            // Right anchors get right alignment and MiddleCenter gets centre; every other anchor,
            // including UpperCenter, is left-aligned.
            t.alignment = anchor == TextAnchor.MiddleRight || anchor == TextAnchor.UpperRight ? TextAlignment.Right : anchor == TextAnchor.MiddleCenter ? TextAlignment.Center : TextAlignment.Left;
            go.GetComponent<MeshRenderer>().sharedMaterial = worldText;
            return t;
        }

        static Material Paint(string name, Color color, float metallic = 0, Color emission = default)
        {
            var m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
            // Smoothness is 0.4 here, lower than the evolution models' 0.55; the default emission
            // is zero, so the emission keyword stays off unless a colour is given.
            m.SetColor("_BaseColor", color); m.SetFloat("_Metallic", metallic); m.SetFloat("_Smoothness", .4f); m.SetColor("_EmissionColor", emission);
            if (emission.maxColorComponent > 0) m.EnableKeyword("_EMISSION");
            return m;
        }

        /// <summary>
        /// An unlit particle material with no colour set, for sparks, shimmer and ghost effects.
        /// </summary>
        static Material Additive(string name) => new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit")) { name = name };

        static Light Lamp(Transform parent, string name, Vector3 position, Color color, float intensity, float range)
        {
            var light = At(parent, name, position).gameObject.AddComponent<Light>();
            // Always a point light; an intensity of 0 gives a light that starts dark.
            light.type = LightType.Point; light.color = color; light.intensity = intensity; light.range = range;
            return light;
        }

        static ParticleSystem Fx(Transform parent, string name, Vector3 position, Material material, bool playing)
        {
            var go = At(parent, name, position).gameObject;
            var p = go.AddComponent<ParticleSystem>();
            var main = p.main; main.playOnAwake = playing;
            // Effects that are not meant to play are stopped and cleared at once.
            if (!playing) p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // The ParticleSystemRenderer added along with the ParticleSystem gets the material.
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
            return p;
        }

        /// <summary>
        /// Silent mono clips at 22050 samples per second, their sample count rounded up: a 2 s clip
        /// has 44100 samples and a 4 s clip 88200.
        /// </summary>
        static AudioClip Silence(string name, float seconds) => AudioClip.Create(name, Mathf.CeilToInt(seconds * 22050), 1, 22050, false);
    }
}
