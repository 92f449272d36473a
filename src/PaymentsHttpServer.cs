/*
 * Runs a small HTTP endpoint inside a Unity scene that turns form posts into payment requests.
 * WebServer hands each request body to SendResponse on a thread-pool thread, under a lock on this
 * component. SendResponse parses the URL-encoded body and picks one action by the first key it
 * finds. It prices that action from the price fields, times a factor held by weatherClient, and
 * returns whatever GetWeatherInvoice produces. The exact body updatePrice gets a comma-separated
 * price list, and any other body gets the HTML form from generateHtml. Prices and toggles are set
 * from Unity UI callbacks on the main thread, while request handling only updates lastInvoice and
 * website_counter, which Update copies into on-screen Text.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Text.RegularExpressions;
using Donner;

public class PaymentsHttpServer : MonoBehaviour
{
    /// <summary>
    /// Port for the wildcard listener prefix; the prefix is built once in Start, so changing this
    /// value afterwards has no effect on the running server.
    /// </summary>
    public string webserverPort = "8078";
    /// <summary>
    /// Created and started in Start, stopped and closed in OnApplicationQuit.
    /// </summary>
    private WebServer ws;
    /// <summary>
    /// Supplies the invoice calls and the *_multiply factors that most prices are scaled by; it has
    /// to be assigned before the first request or price callback arrives.
    /// </summary>
    public WeatherLndClient weatherClient;
    private string port = "9735";
    private string externalIp;
    private string path;
    /// <summary>
    /// website_counter is incremented once per invoice request on worker threads; Update redraws
    /// the counter and last-invoice Text only when it has grown past this displayed copy.
    /// </summary>
    private int website_counter_displayed = 0;
    private int website_counter = 0;
    /// <summary>
    /// Name of the receiving side, set only by update_streamer_name; it goes into invoice labels
    /// and the page. freeze, freeze_monster and invisible strip target=&lt;this&gt;&amp; from the
    /// body, so it must equal what the page posts in its target field.
    /// </summary>
    public string target_name_html = "";
    /// <summary>
    /// Overwritten by SendResponse for every request except updatePrice, with the buyer field read
    /// from the body and still URL-encoded. The branch helpers read it back during the same call.
    /// </summary>
    public string buyer_name_html = "";
    public InputField streamer_name_input;
    public Text streamer_name_output;
    public Text website_counter_output;
    public Text website_invoice_output;
	/// <summary>
	/// Text shown as the last invoice; SendResponse first sets it to the raw body, and every
	/// invoice branch replaces that with a short label before website_counter grows.
	/// </summary>
	private string lastInvoice = "";
    /// <summary>
    /// Seconds accumulated since the last periodic price refresh.
    /// </summary>
    private float update_counter = 0;
    /// <summary>
    /// Written by CreateInvoice and read by res right after the await completes.
    /// </summary>
    private string invoice;
    public Text good_buy;
    public InputField good_bright_base;
    public InputField good_bright_mult;
    public Text good_bright_text;
    public InputField good_keysNormal_base;
    public InputField good_keysNormal_mult;
    public Text good_keysNormal_text;
    /// <summary>
    /// Each set* callback copies the isOn state of the Toggle with this exact object name into its
    /// *_active flag. GameObject.Find returns null when no object has that name, and the
    /// GetComponent call then throws.
    /// </summary>
    public void setMonsterFreeze()
    {
        monster_freeze_active = GameObject.Find("MonsterFreezeToggle").GetComponent<Toggle>().isOn;
    }
    public void setStar()
    {
        star_active = GameObject.Find("StarToggle").GetComponent<Toggle>().isOn;
    }
    public void setLife()
    {
        life_active = GameObject.Find("LifeToggle").GetComponent<Toggle>().isOn;
    }
    public void setBright()
    {
        bright_active = GameObject.Find("BrightToggle").GetComponent<Toggle>().isOn;
    }
    public void setNormal()
    {
        normal_active = GameObject.Find("NormalToggle").GetComponent<Toggle>().isOn;
    }
    public void setTiger()
    {
        tiger_active = GameObject.Find("TigerToggle").GetComponent<Toggle>().isOn;
    }
    public void setVisible()
    {
        visible_active = GameObject.Find("VisibleToggle").GetComponent<Toggle>().isOn;
    }
    public void setFreeze()
    {
        // The toggle named StreamerFreezeToggle feeds freeze_active, which is separate from
        // monster_freeze_active.
        freeze_active = GameObject.Find("StreamerFreezeToggle").GetComponent<Toggle>().isOn;
    }
    public void setAngry()
    {
        angry_active = GameObject.Find("AngryToggle").GetComponent<Toggle>().isOn;
    }
    public void setDark()
    {
        dark_active = GameObject.Find("DarkToggle").GetComponent<Toggle>().isOn;
    }
    public void setBlack()
    {
        black_active = GameObject.Find("BlackToggle").GetComponent<Toggle>().isOn;
    }
    public void setSwap()
    {
        swap_active = GameObject.Find("SwapToggle").GetComponent<Toggle>().isOn;
    }
    public void setInvisible()
    {
        invisible_active = GameObject.Find("InvisibleToggle").GetComponent<Toggle>().isOn;
    }
    public void setAttack()
    {
        attack_active = GameObject.Find("AttackToggle").GetComponent<Toggle>().isOn;
    }
    public void setSoldier()
    {
        soldier_active = GameObject.Find("SoldierToggle").GetComponent<Toggle>().isOn;
    }
    public void setChat()
    {
        chat_active = GameObject.Find("ChatToggle").GetComponent<Toggle>().isOn;
    }
    public void setMusic()
    {
        music_active = GameObject.Find("MusicToggle").GetComponent<Toggle>().isOn;
    }
    public void setDisco()
    {
        disco_active = GameObject.Find("DiscoToggle").GetComponent<Toggle>().isOn;
    }
    void Start()
    {
        // The lock serialises SendResponse across worker threads. Each call writes
        // buyer_name_html, lastInvoice and website_counter, and the helpers read buyer_name_html
        // back within the same request.
        ws = new WebServer(request =>
        {
            lock (this)
            {
                return SendResponse(request);
            }
        }, "http://*:" + webserverPort + "/");
        // Run returns at once; from here on requests are served on thread-pool threads.
        ws.Run();
        // Read here on the main thread and cached, because generateHtml runs on worker threads.
        path = Application.dataPath;
        // Fetches the public address in the background without blocking Start.
        StartCoroutine(GetPublicIP());
        Debug.Log("End Of HttpServer");
    }
    void Update()
    {
        // Accumulates frame time so the canvas refresh happens about every 5 seconds regardless of
        // frame rate; any time above 5 is dropped on reset.
        update_counter += Time.deltaTime;
        if (update_counter >= 5)
        {
            update_counter = 0;
            update_priceList();
        }
        // The Text components are written only here on the main thread; request handlers on worker
        // threads just bump the counter.
        if (website_counter > website_counter_displayed)
        {
            website_counter_displayed = website_counter;
            website_counter_output.text = "Website Counter- " + website_counter;
            website_invoice_output.text = "Invoice- " + lastInvoice;
        }
    }
    void OnApplicationQuit()
    {
        // Closing the listener makes the accept loop in WebServer.Run end.
        ws.Stop();
    }
    /// <summary>
    /// Each update_*Price callback parses its named InputField with int.Parse, then redraws the
    /// canvas. Empty or non-numeric text throws FormatException before the assignment, so the old
    /// price stays.
    /// </summary>
    public void update_monsterfreezePrice()
    {
        string input = GameObject.Find("MonsterFreezeInput").GetComponent<InputField>().text;
        price_freeze_monster = int.Parse(input);
        weatherClient.update_canvas();
    }
    public void update_starPrice()
    {
        string input = GameObject.Find("StarInput").GetComponent<InputField>().text;
        price_star = int.Parse(input);
        weatherClient.update_canvas();
    }
    public void update_lifePrice()
    {
        string input = GameObject.Find("LifeInput").GetComponent<InputField>().text;
        price_newLife = int.Parse(input);
        weatherClient.update_canvas();
    }
    public void update_brightPrice()
    {
        string input = GameObject.Find("BrightInput").GetComponent<InputField>().text;
        price_bright = int.Parse(input);
        weatherClient.update_canvas();
    }
    public void update_keysnormalPrice()
    {
        string input = GameObject.Find("KeysNormalInput").GetComponent<InputField>().text;
        price_keysNormal = int.Parse(input);
        weatherClient.update_canvas();
    }
    /// <summary>
    /// The EvilTiger input sets price_openCage, which is the price charged for openCage requests.
    /// </summary>
    public void update_eviltigerPrice()
    {
        string input = GameObject.Find("EvilTigerInput").GetComponent<InputField>().text;
        price_openCage = int.Parse(input);
        weatherClient.update_canvas();
    }
    public void update_visiblePrice()
    {
        string input = GameObject.Find("VisibleInput").GetComponent<InputField>().text;
        price_visible = int.Parse(input);
        weatherClient.update_canvas();
    }
    /// <summary>
    /// StreamerFreezeInput sets price_freeze, the price used by freeze; the monster freeze has its
    /// own input.
    /// </summary>
    public void update_freezePrice()
    {
        string input = GameObject.Find("StreamerFreezeInput").GetComponent<InputField>().text;
        price_freeze = int.Parse(input);
        weatherClient.update_canvas();
    }
    public void update_angryPrice()
    {
        string input = GameObject.Find("AngryInput").GetComponent<InputField>().text;
        price_angry = int.Parse(input);
        weatherClient.update_canvas();
    }
    public void update_darkPrice()
    {
        string input = GameObject.Find("DarkInput").GetComponent<InputField>().text;
        price_dark = int.Parse(input);
        weatherClient.update_canvas();
    }
    public void update_blackspotPrice()
    {
        string input = GameObject.Find("BlackSpotInput").GetComponent<InputField>().text;
        price_black = int.Parse(input);
        weatherClient.update_canvas();
    }
    public void update_swapkeysPrice()
    {
        string input = GameObject.Find("SwapKeysInput").GetComponent<InputField>().text;
        price_swap = int.Parse(input);
        weatherClient.update_canvas();
    }
    public void update_invisiblePrice()
    {
        string input = GameObject.Find("InvisibleInput").GetComponent<InputField>().text;
        price_invisible = int.Parse(input);
        weatherClient.update_canvas();
    }
    public void update_attackPrice()
    {
        string input = GameObject.Find("AttackInput").GetComponent<InputField>().text;
        price_attack = int.Parse(input);
        weatherClient.update_canvas();
    }
    public void update_soldierPrice()
    {
        string input = GameObject.Find("SoldierInput").GetComponent<InputField>().text;
        price_soldier = int.Parse(input);
        weatherClient.update_canvas();
    }
    public void update_chatPrice()
    {
        string input = GameObject.Find("ChatInput").GetComponent<InputField>().text;
        price_chat = int.Parse(input);
        weatherClient.update_canvas();
    }
    public void update_musicPrice()
    {
        string input = GameObject.Find("MusicInput").GetComponent<InputField>().text;
        price_music = int.Parse(input);
        weatherClient.update_canvas();
    }
    public void update_discoPrice()
    {
        string input = GameObject.Find("DiscoInput").GetComponent<InputField>().text;
        price_disco = int.Parse(input);
        weatherClient.update_canvas();
    }

    /// <summary>
    /// Builds a page for a fixed invoice. CreateInvoice is waited on synchronously so invoice is
    /// filled before the HTML is built. The invoice text goes both into the div and into a
    /// JavaScript string literal that the jQuery qrcode plugin draws as a QR code.
    /// </summary>
    public string res(HttpListenerRequest request)
    {
        CreateInvoice().GetAwaiter().GetResult();
        Debug.Log("invoice " + invoice);
        return "<HTML><script type='text/javascript' src='https://ajax.googleapis.com/ajax/libs/jquery/1.11.0/jquery.min.js'></script>" +
            "<script type='text/javascript' src='https://cdn.rawgit.com/jeromeetienne/jquery-qrcode/master/jquery.qrcode.min.js'></script>" +
            "<BODY><div id = 'qrcode' ><br>" + invoice + "</div ></BODY>" +
            "<script>$(document).ready(function () {" +
            "jQuery('#qrcode').qrcode('" + invoice + "');});</script></HTML>";
    }

    /// <summary>
    /// Stores the result in the shared invoice field rather than returning it, so callers must
    /// finish waiting before they read invoice.
    /// </summary>
    public async Task CreateInvoice()
    {
        invoice = await weatherClient.AddInvoice(19, "klein");
    }

    /// <summary>
    /// Turns a chat body into a label and charges price_chat times its factor. For
    /// buyer=Ann&amp;chat=Hi+all%21&amp;chat=Pay the first replace gives Chat:
    /// Ann&amp;chat=Hi+all%21&amp;chat=Pay. The anchored regex cuts the trailing &amp;chat=Pay,
    /// &amp;chat= becomes a colon and + a space, and %21 becomes !, ending as Chat: Ann:Hi all!.
    /// </summary>
    public string chat_message(string request)
    {
        request = request.Replace("buyer=", "Chat: ");
        // Must run before the &chat= replacement, or the trailing field would turn into :Pay and
        // stay in the message.
        request = Regex.Replace(request, "&chat=Pay$", "");
        request = request.Replace("&chat=", ":");
        request = request.Replace("+", " ");

        // Only the escapes listed here are decoded, one Replace at a time in this order; any other
        // %XX sequence stays in the text unchanged.
        request = request.Replace("%2E", ".");
        request = request.Replace("%21", "!");
        request = request.Replace("%25", "%");
        request = request.Replace("%2C", ",");
        request = request.Replace("%3A", ":");
        request = request.Replace("%26", "&");
        request = request.Replace("%2A", "*");
        request = request.Replace("%3B", ";");
        request = request.Replace("%2F", "/");
        request = request.Replace("%3D", "=");
        request = request.Replace("%22", "\"");
        request = request.Replace("%28", "(");
        request = request.Replace("%23", "#");
        request = request.Replace("%A7", "§");
        request = request.Replace("%29", ")");
        request = request.Replace("%24", "$");
        request = request.Replace("%3F", "?");
        request = request.Replace("%27", "'");
        request = request.Replace("%C4", "Ä");
        request = request.Replace("%E4", "ä");
        request = request.Replace("%D6", "Ö");
        request = request.Replace("%F6", "ö");
        request = request.Replace("%DC", "Ü");
        request = request.Replace("%FC", "ü");
        // The decoded message itself is the invoice label. The amount is the product truncated to
        // int.
        var task = weatherClient.GetWeatherInvoice(request, (int)(price_chat * weatherClient.price_chat_multiply));
        var res = task.GetAwaiter().GetResult();
        lastInvoice = request;
        website_counter++;
        return res;
    }
    /// <summary>
    /// Returns the characters from index 6 up to the first '&amp;', which is the buyer value when
    /// the body starts with the six characters buyer=. buyer=Ann&amp;day=Pay gives Ann,
    /// buyer=&amp;day=Pay gives an empty string, and an empty body gives Stranger. A body without
    /// '&amp;' gives everything from index 6, and + is not turned back into a space.
    /// </summary>
    string get_buyer_name(string request)
    {
        if (request.Length == 0)
        {
            return "Stranger";
        }
        string res = "";
        for (int c = 0; c < request.Length; c++)
        {
            if (request[c] == '&')
            {
                break;
            }
            if (c >= 6)
            {
                res += request[c];
            }
        }
        return res;
    }
    /// <summary>
    /// Removes the buyer and target fields, which only works when they equal buyer_name_html and
    /// target_name_html exactly, so the rest starts with a field whose name plus '=' is five
    /// characters. Only the character at index 5 is read, so the count is a single digit from 0 to
    /// 9. With 3 there, price_freeze 15 and a factor of 2, the amount is 3 * 15 * 2 = 90. A
    /// non-digit throws FormatException.
    /// </summary>
    public string freeze(string request)
    {
        request = request.Replace("buyer=" + buyer_name_html + "&", "");
        request = request.Replace("target=" + target_name_html + "&", "");
        string s = "";
        s += request[5];
        var task = weatherClient.GetWeatherInvoice(buyer_name_html + "->" + target_name_html + ": freeze " + s, (int)(int.Parse(s) * price_freeze
                * weatherClient.price_freeze_multiply));
        string res = task.GetAwaiter().GetResult();
        lastInvoice = buyer_name_html + " freeze " + s;
        website_counter++;
        return res;
    }
    /// <summary>
    /// Same parsing as freeze, but priced with price_freeze_monster and its own factor, and
    /// labelled freeze_monster.
    /// </summary>
    public string freeze_monster(string request)
    {
        request = request.Replace("buyer=" + buyer_name_html + "&", "");
        request = request.Replace("target=" + target_name_html + "&", "");
        string s = "";
        s += request[5];
        var task = weatherClient.GetWeatherInvoice(buyer_name_html + "->" + target_name_html + ": freeze_monster " + s,
                (int)(int.Parse(s) * price_freeze_monster * weatherClient.price_freeze_monster_multiply));
        string res = task.GetAwaiter().GetResult();
        lastInvoice = buyer_name_html + " freeze Monster " + s;
        website_counter++;
        return res;
    }
    /// <summary>
    /// Unlike freeze, reads from index 5 up to the next '&amp;', so the value can have several
    /// digits, capped at 20 characters. The body needs an '&amp;' after the value, since indexing
    /// past the end throws. If 12 stands there, the amount is 12 * price_invisible times the
    /// invisible factor.
    /// </summary>
    public string invisible(string request)
    {
        request = request.Replace("buyer=" + buyer_name_html + "&", "");
        request = request.Replace("target=" + target_name_html + "&", "");
        string s = "";
        for (int c = 0; c < 20; c++)
        {
            if (request[5 + c] != '&')
            {
                s += request[5 + c];
            }
            if (request[5 + c] == '&')
            {
                break;
            }
        }
        Debug.Log(request + "Time: " + s);
        var task = weatherClient.GetWeatherInvoice(buyer_name_html + "->" + target_name_html + ": invisible " + s, (int)(int.Parse(s) * price_invisible
                * weatherClient.price_invisible_multiply));
        string res = task.GetAwaiter().GetResult();
        lastInvoice = buyer_name_html + " invisible " + s;
        website_counter++;
        return res;
    }
    /// <summary>
    /// Answers updatePrice with 18 integers, each followed by a comma, so the string ends in one.
    /// The order is monster freeze, star, life, bright, keys normal, tiger, visible, freeze, angry,
    /// dark, black, swap, invisible, attack, soldier, chat, music, disco. Positions carry the
    /// meaning, so adding or reordering an item shifts every later index. An item whose flag is off
    /// is sent as 0.
    /// </summary>
    string UpdatePriceResponse()
    {
        string res = "";
        if (monster_freeze_active) res += (int)(price_freeze_monster * weatherClient.price_freeze_monster_multiply) + ",";
        else res += "0,";
        if (star_active) res += (int)(price_star * weatherClient.price_star_multiply) + ",";
        else res += "0,";
        if (life_active) res += price_newLife + ",";
        else res += "0,";
        // Bright and keys normal reuse the dark and swap factors, the same pairs SendResponse
        // charges for day and swap_normal; life and tiger are sent without a factor.
        if (bright_active) res += (int)(price_bright * weatherClient.price_dark_multiply) + ",";
        else res += "0,";
        if (normal_active) res += (int)(price_keysNormal * weatherClient.price_swap_multiply) + ",";
        else res += "0,";
        if (tiger_active) res += price_openCage + ",";
        else res += "0,";
        if (visible_active) res += (int)(price_visible * weatherClient.price_invisible_multiply) + ",";
        else res += "0,";
        if (freeze_active) res += (int)(price_freeze * weatherClient.price_freeze_multiply) + ",";
        else res += "0,";
        if (angry_active) res += (int)(price_angry * weatherClient.price_angry_multiply) + ",";
        else res += "0,";
        if (dark_active) res += (int)(price_dark * weatherClient.price_dark_multiply) + ",";
        else res += "0,";
        if (black_active) res += (int)(price_black * weatherClient.price_black_multiply) + ",";
        else res += "0,";
        if (swap_active) res += (int)(price_swap * weatherClient.price_swap_multiply) + ",";
        else res += "0,";
        if (invisible_active) res += (int)(price_invisible * weatherClient.price_invisible_multiply) + ",";
        else res += "0,";
        if (attack_active) res += (int)(price_attack * weatherClient.price_attack_multiply) + ",";
        else res += "0,";
        if (soldier_active) res += (int)(price_soldier * weatherClient.price_soldier_multiply) + ",";
        else res += "0,";
        if (chat_active) res += (int)(price_chat * weatherClient.price_chat_multiply) + ",";
        else res += "0,";
        if (music_active) res += (int)(price_music * weatherClient.price_music_multiply) + ",";
        else res += "0,";
        if (disco_active) res += (int)(price_disco * weatherClient.price_disco_multiply) + ",";
        else res += "0,";
        Debug.Log(res);
        return res;
    }
    /// <summary>
    /// Answers updatePrice with the price list; otherwise it takes the first key, in the order
    /// below, that the body contains, so a body with several keys is handled only for the first.
    /// Every invoice branch blocks on GetWeatherInvoice under the caller's lock, sets a short
    /// lastInvoice label and increments website_counter. Exceptions such as int.Parse failures
    /// leave this method; WebServer.Run logs them and closes the response with no body.
    /// </summary>
    public string SendResponse(string request)
    {
        // Checked before the buyer is parsed, so the periodic price poll neither changes
        // buyer_name_html nor counts as an invoice.
        if (request == "updatePrice") return UpdatePriceResponse();
        lastInvoice = request;
        Debug.Log("Request: " + request);
        buyer_name_html = get_buyer_name(request);
        Debug.Log("GetName: " + buyer_name_html);

        // Most branches label the invoice buyer->target: action. Day is charged as price_bright
        // with the dark factor, matching the bright entry of the price list.
        if (request.Contains("&day="))
        { //day
            var task = weatherClient.GetWeatherInvoice(buyer_name_html + "->" + target_name_html + ": day ", (int)(price_bright * weatherClient.price_dark_multiply));
            string r = task.GetAwaiter().GetResult();
            lastInvoice = buyer_name_html + " day";
            website_counter++;
            return r;
        }
        // These helpers use the buyer_name_html just set to strip the buyer field again before
        // reading their numeric value.
        if (request.Contains("&freeze_monster=")) return freeze_monster(request);
        if (request.Contains("&freeze=")) return freeze(request);
        if (request.Contains("&invisible=")) return invisible(request);
        if (request.Contains("&angry="))
        {
            var task = weatherClient.GetWeatherInvoice(buyer_name_html + "->" + target_name_html + ": angry ", (int)(price_angry * weatherClient.price_angry_multiply));
            string r = task.GetAwaiter().GetResult();
            lastInvoice = buyer_name_html + " angry";
            website_counter++;
            return r;
        }
        if (request.Contains("&night="))
        {
            var task = weatherClient.GetWeatherInvoice(buyer_name_html + "->" + target_name_html + ": night ", (int)(price_dark * weatherClient.price_dark_multiply));
            string r = task.GetAwaiter().GetResult();
            lastInvoice = buyer_name_html + " night";
            website_counter++;
            return r;
        }
        if (request.Contains("&blackspot="))
        {
            var task = weatherClient.GetWeatherInvoice(buyer_name_html + "->" + target_name_html + ": blackspot ", (int)(price_black * weatherClient.price_black_multiply));
            string r = task.GetAwaiter().GetResult();
            lastInvoice = buyer_name_html + " blackspot";
            website_counter++;
            return r;
        }
        if (request.Contains("&swap_normal="))
        {
            var task = weatherClient.GetWeatherInvoice(buyer_name_html + "->" + target_name_html + ": keysNormal ", (int)(price_keysNormal * weatherClient.price_swap_multiply));
            string r = task.GetAwaiter().GetResult();
            lastInvoice = buyer_name_html + " swapNormal";
            website_counter++;
            return r;
        }
        if (request.Contains("&swap="))
        {
            var task = weatherClient.GetWeatherInvoice(buyer_name_html + "->" + target_name_html + ": swapKeys ", (int)(price_swap * weatherClient.price_swap_multiply));
            string r = task.GetAwaiter().GetResult();
            lastInvoice = buyer_name_html + " swapKeys";
            website_counter++;
            return r;
        }
        // Charged at price_visible as is, without a factor.
        if (request.Contains("&stopInvisible="))
        {
            var task = weatherClient.GetWeatherInvoice(buyer_name_html + "->" + target_name_html + ": stopInvisible ", price_visible);
            string r = task.GetAwaiter().GetResult();
            lastInvoice = buyer_name_html + " stopInvisible";
            website_counter++;
            return r;
        }
        // Charged at price_newLife as is.
        if (request.Contains("&newlife="))
        {
            var task = weatherClient.GetWeatherInvoice(buyer_name_html + "->" + target_name_html + ": new life ", price_newLife);
            string r = task.GetAwaiter().GetResult();
            lastInvoice = buyer_name_html + " newlife";
            website_counter++;
            return r;
        }
        if (request.Contains("&star="))
        {
            var task = weatherClient.GetWeatherInvoice(buyer_name_html + "->" + target_name_html + ": star ", (int)(price_star * weatherClient.price_star_multiply));
            string r = task.GetAwaiter().GetResult();
            lastInvoice = buyer_name_html + " star";
            website_counter++;
            return r;
        }
        // Reached only when none of the earlier keys appear in the body. The chat text itself is
        // percent-encoded, so it cannot add a literal & that would split fields.
        if (request.Contains("&chat="))
        {
            return chat_message(request);
        }
        // The label is the second &-separated field with + turned into spaces, and lastInvoice
        // shows that field undecoded. The Contains test guarantees at least one '&', so array[1]
        // exists.
        if (request.Contains("&Music="))
        {
            string[] array = request.Split('&');
            var task = weatherClient.GetWeatherInvoice(buyer_name_html + "->" + target_name_html + ": " + array[1].Replace("+", " "), (int)(price_music * weatherClient.price_music_multiply));
            string r = task.GetAwaiter().GetResult();
            lastInvoice = buyer_name_html + " music " + array[1];
            website_counter++;
            return r;
        }
        if (request.Contains("&soldier="))
        {
            var task = weatherClient.GetWeatherInvoice(buyer_name_html + "->" + target_name_html + ": soldier ", (int)(price_soldier * weatherClient.price_soldier_multiply));
            string r = task.GetAwaiter().GetResult();
            lastInvoice = buyer_name_html + " soldier";
            website_counter++;
            return r;
        }
        if (request.Contains("&attack="))
        {
            var task = weatherClient.GetWeatherInvoice(buyer_name_html + "->" + target_name_html + ": attack ", (int)(price_attack * weatherClient.price_attack_multiply));
            string r = task.GetAwaiter().GetResult();
            lastInvoice = buyer_name_html + " attack";
            website_counter++;
            return r;
        }
        if (request.Contains("&openCage="))
        {
            var task = weatherClient.GetWeatherInvoice(buyer_name_html + "->" + target_name_html + ": open_cage ", (int)(price_openCage * weatherClient.price_openCage_multiply));
            string r = task.GetAwaiter().GetResult();
            lastInvoice = buyer_name_html + " openCage";
            website_counter++;
            return r;
        }
        // Stop is tested before Pay; both charge the disco price and differ only in their label.
        if (request.Contains("&disco=Stop"))
        {
            var task = weatherClient.GetWeatherInvoice(buyer_name_html + "->" + target_name_html + ": stopDisco ", (int)(price_disco * weatherClient.price_disco_multiply));
            string r = task.GetAwaiter().GetResult();
            lastInvoice = buyer_name_html + " discoStop";
            website_counter++;
            return r;
        }
        if (request.Contains("&disco=Pay"))
        {
            var task = weatherClient.GetWeatherInvoice(buyer_name_html + "->" + target_name_html + ": disco ", (int)(price_disco * weatherClient.price_disco_multiply));
            string r = task.GetAwaiter().GetResult();
            lastInvoice = buyer_name_html + " disco";
            website_counter++;
            return r;
        }
        // Sums a cart. Each field after the first is tested against the fifteen item names and
        // counts only when it is longer than its name plus '=', so an empty quantity like apple=
        // is skipped. For buyer=Ann&sheep=2&apple=&kiwi=3 the label ends with sheep 2,kiwi 3, and
        // the amount is 2*5 + 3*10 = 40. Item prices are the private fields below and get no
        // factor.
        if (request.Contains("&shop=") || request.Contains("&steal="))
        { //shop
            bool steal = false;
            if (request.Contains("&steal="))
            {
                steal = true;
            }
            string[] array = request.Split('&');
            int price = 0;
            string shopEntry;
            string text = "";
            if (!steal)
            {
                // array[0] is the whole buyer field, so the name here comes straight from the body
                // rather than from buyer_name_html.
                text = array[0].Replace("buyer=", "Buy: ") + "->" + target_name_html + ": ";
            }
            else
            {
                text = array[0].Replace("buyer=", "Steal: ") + "->" + target_name_html + ": ";
            }
            text = text.Replace("buyer=&", "buyer=Stranger&");

            Debug.Log("Shop." + text);
            for (int i = 1; i < array.Length; i++)
            {
                Debug.Log(array[i]);
                // The tests are not exclusive, so every field is checked against every name;
                // Replace then removes only the exact name= prefix before int.Parse reads the
                // quantity.
                if (array[i].Contains("sheep") && array[i].Length > 6)
                {
                    shopEntry = array[i].Replace("sheep=", "");
                    text = text + "sheep " + shopEntry + ",";
                    price = price + int.Parse(shopEntry) * price_sheep;
                }
                if (array[i].Contains("rabbit") && array[i].Length > 7)
                {
                    shopEntry = array[i].Replace("rabbit=", "");
                    text = text + "rabbit " + shopEntry + ",";
                    price = price + int.Parse(shopEntry) * price_rabbit;
                }
                if (array[i].Contains("penguin") && array[i].Length > 8)
                {
                    shopEntry = array[i].Replace("penguin=", "");
                    text = text + "penguin " + shopEntry + ",";
                    price = price + int.Parse(shopEntry) * price_penguin;
                }
                if (array[i].Contains("monkey") && array[i].Length > 7)
                {
                    shopEntry = array[i].Replace("monkey=", "");
                    text = text + "monkey " + shopEntry + ",";
                    price = price + int.Parse(shopEntry) * price_monkey;
                }
                if (array[i].Contains("pig") && array[i].Length > 4)
                {
                    shopEntry = array[i].Replace("pig=", "");
                    text = text + "pig " + shopEntry + ",";
                    price = price + int.Parse(shopEntry) * price_pig;
                }
                if (array[i].Contains("bear") && array[i].Length > 5)
                {
                    shopEntry = array[i].Replace("bear=", "");
                    text = text + "bear " + shopEntry + ",";
                    price = price + int.Parse(shopEntry) * price_bear;
                }
                if (array[i].Contains("apple") && array[i].Length > 6)
                {
                    shopEntry = array[i].Replace("apple=", "");
                    text = text + "apple " + shopEntry + ",";
                    price = price + int.Parse(shopEntry) * price_apple;
                }
                if (array[i].Contains("banana") && array[i].Length > 7)
                {
                    shopEntry = array[i].Replace("banana=", "");
                    text = text + "banana " + shopEntry + ",";
                    price = price + int.Parse(shopEntry) * price_banana;
                }
                if (array[i].Contains("kiwi") && array[i].Length > 5)
                {
                    shopEntry = array[i].Replace("kiwi=", "");
                    text = text + "kiwi " + shopEntry + ",";
                    price = price + int.Parse(shopEntry) * price_kiwi;
                }
                if (array[i].Contains("hpsmall") && array[i].Length > 8)
                {
                    shopEntry = array[i].Replace("hpsmall=", "");
                    text = text + "hpsmall " + shopEntry + ",";
                    price = price + int.Parse(shopEntry) * price_hp1;
                }
                if (array[i].Contains("hpmedium") && array[i].Length > 9)
                {
                    shopEntry = array[i].Replace("hpmedium=", "");
                    text = text + "hpmedium " + shopEntry + ",";
                    price = price + int.Parse(shopEntry) * price_hp2;
                }
                if (array[i].Contains("hplarge") && array[i].Length > 8)
                {
                    shopEntry = array[i].Replace("hplarge=", "");
                    text = text + "hplarge " + shopEntry + ",";
                    price = price + int.Parse(shopEntry) * price_hp3;
                }
                if (array[i].Contains("mpsmall") && array[i].Length > 8)
                {
                    shopEntry = array[i].Replace("mpsmall=", "");
                    text = text + "mpsmall " + shopEntry + ",";
                    price = price + int.Parse(shopEntry) * price_mp1;
                }
                if (array[i].Contains("mpmedium") && array[i].Length > 9)
                {
                    shopEntry = array[i].Replace("mpmedium=", "");
                    text = text + "mpmedium " + shopEntry + ",";
                    price = price + int.Parse(shopEntry) * price_mp2;
                }
                if (array[i].Contains("mplarge") && array[i].Length > 8)
                {
                    shopEntry = array[i].Replace("mplarge=", "");
                    text = text + "mplarge " + shopEntry + ",";
                    price = price + int.Parse(shopEntry) * price_mp3;
                }
            }
            Debug.Log("Result." + text);
            var task = weatherClient.GetWeatherInvoice(text, price);
            string r = task.GetAwaiter().GetResult();
            // Steal and buy differ only in the label prefix and in this lastInvoice text; both use
            // the same price.
            if (steal)
            {
                lastInvoice = buyer_name_html + " Steal";
            }
            else
            {
                lastInvoice = buyer_name_html + " Buy";
            }
            website_counter++;
            return r;
        }
        // No action key matched, including an empty body, so the request is treated as a page
        // load.
        return generateHtml();
    }
    /// <summary>
    /// Coroutine that downloads this host's public IPv4 address as plain text and stores it in
    /// externalIp with whitespace removed. The yield waits for the download across frames.
    /// </summary>
    IEnumerator GetPublicIP()
    {
        using (WWW www = new WWW("https://ipv4.myexternalip.com/raw"))
        {
            yield return www;
            externalIp = LndHelper.RemoveWhitespace(www.text);
            Debug.Log(www.text);
        }
    }
    /// <summary>
    /// Reads the template from disk on every call and fills it in. When the buyer name is longer
    /// than one character, every Stranger becomes that name, and the hidden buyer input always gets
    /// a value attribute. When the target name is longer than one character, the template's default
    /// target word and the hidden target input are replaced too. On a first visit the body is
    /// empty, so the buyer is Stranger and the input gets value="Stranger".
    /// </summary>
    public string generateHtml()
    {
        string html = File.ReadAllText(path + "/Resources/Project1.html");
        Debug.Log(html);
        // HtmlEncode turns quotes and angle brackets into entities, so an inserted name stays
        // inside the value attribute and the page text.
        string buyerNameEncoded = WebUtility.HtmlEncode(buyer_name_html);
        string targetNameEncoded = WebUtility.HtmlEncode(target_name_html);
        if (buyer_name_html.Length > 1)
        {
            html = html.Replace("Stranger", buyerNameEncoded);
        }
        // Matches only the exact spelling type="hidden" name="buyer" in the template; any other
        // spacing or attribute order leaves the input without a value.
        html = html.Replace("type=\"hidden\" name=\"buyer\"", "type = \"hidden\" name = \"buyer\" value=\"" + buyerNameEncoded + "\"");
        if (target_name_html.Length > 1)
        {
            html = html.Replace("Twitch", targetNameEncoded);
            html = html.Replace("type=\"hidden\" name=\"target\"", "type = \"hidden\" name = \"target\" value=\"" + targetNameEncoded + "\"");
        }
        return html;
    }
    /// <summary>
    /// From this call on, new invoice labels and pages use the typed name, and the freeze and
    /// invisible helpers expect the posted target field to equal it.
    /// </summary>
    public void update_streamer_name()
    {
        target_name_html = streamer_name_input.text;
        streamer_name_output.text = "Your name is set to: " + target_name_html;
    }
    /// <summary>
    /// Called from Update about every 5 seconds; the price callbacks call update_canvas directly.
    /// </summary>
    public void update_priceList()
    {
        weatherClient.update_canvas();
    }
    public void check_priceList()
    {
        
    }

    /// <summary>
    /// Base prices for the actions; they are public so they show in the Inspector. The
    /// update_*Price callbacks overwrite them at runtime, and most charges multiply them by the
    /// matching weatherClient factor.
    /// </summary>
    public int price_keysNormal = 77;
    public int price_visible = 150;
    public int price_bright = 56;
    public int price_freeze = 15;
    public int price_freeze_monster = 15;
    public int price_angry = 90;
    public int price_dark = 80;
    public int price_black = 60;
    public int price_swap = 110;
    public int price_attack = 370;
    public int price_soldier = 250;
    public int price_invisible = 15;
    public int price_chat = 10;
    public int price_music = 200;
    public int price_disco = 400;
    public int price_star = 900;
    public int price_openCage = 500;
    public int price_newLife = 200;
    /// <summary>
    /// Shop item unit prices; no UI callback changes them, and the shop branch sums them without a
    /// factor.
    /// </summary>
    int price_sheep = 5;
    int price_rabbit = 9;
    int price_penguin = 15;
    int price_monkey = 28;
    int price_pig = 43;
    int price_bear = 58;
    int price_apple = 3;
    int price_banana = 6;
    int price_kiwi = 10;
    int price_hp1 = 2;
    int price_hp2 = 9;
    int price_hp3 = 17;
    int price_mp1 = 2;
    int price_mp2 = 7;
    int price_mp3 = 15;
    /// <summary>
    /// Availability flags, all on at start and set by the set* toggle callbacks. Only
    /// UpdatePriceResponse reads them, sending 0 for an item that is off.
    /// </summary>
    bool monster_freeze_active = true;
    bool star_active = true;
    bool life_active = true;
    bool bright_active = true;
    bool normal_active = true;
    bool tiger_active = true;
    bool visible_active = true;
    bool freeze_active = true;
    bool angry_active = true;
    bool dark_active = true;
    bool black_active = true;
    bool swap_active = true;
    bool invisible_active = true;
    bool attack_active = true;
    bool soldier_active = true;
    bool chat_active = true;
    bool music_active = true;
    bool disco_active = true;
}

/// <summary>
/// Wraps HttpListener. The constructor registers the prefixes and starts listening, Run serves each
/// request body to the responder on pool threads and writes the returned string back as UTF-8, and
/// Stop ends it.
/// </summary>
public class WebServer
{
    private readonly HttpListener _listener = new HttpListener();
    /// <summary>
    /// Receives only the body text, not the URL, method or headers.
    /// </summary>
    private readonly Func<string, string> _responderMethod;
    /// <summary>
    /// Written by each worker thread with the most recent body.
    /// </summary>
    public string last_request;

    /// <summary>
    /// Rejects null or empty prefixes and a null responder. Start is called here, so the listener
    /// accepts connections before Run is called.
    /// </summary>
    public WebServer(string[] prefixes, Func<string, string> method)
    {
        if (prefixes == null || prefixes.Length == 0) throw new ArgumentException("prefixes");
        if (method == null) throw new ArgumentException("method");

        foreach (var s in prefixes)
            _listener.Prefixes.Add(s);

        _responderMethod = method;
        _listener.Start();
    }

    /// <summary>
    /// Overload with the responder first so the prefixes can be passed as params, as Start does.
    /// </summary>
    public WebServer(Func<string, string> method, params string[] prefixes)
        : this(prefixes, method) { }

    /// <summary>
    /// Returns at once; one pool thread accepts requests and hands each to another pool thread.
    /// Requests can therefore run concurrently, and the responder has to do its own locking.
    /// </summary>
    public void Run()
    {
        ThreadPool.QueueUserWorkItem((o) =>
        {
            Debug.Log("Webserver running...");
            try
            {
                // Stopping the listener makes the blocked GetContext throw, and the outer empty
                // catch then ends this loop quietly.
                while (_listener.IsListening)
                {
                    // GetContext is evaluated as the argument before the work item is queued, so
                    // this loop blocks there until a request arrives and then goes straight back
                    // to waiting.
                    ThreadPool.QueueUserWorkItem((c) =>
                    {
                        var ctx = c as HttpListenerContext;
                        try
                        {
                            var request = ctx.Request;
                            string body;
                            // Reads the whole body with the encoding the client declared; the
                            // responder treats an empty body as a page load.
                            using (StreamReader reader = new StreamReader(request.InputStream, request.ContentEncoding))
                            {
                                last_request = body = reader.ReadToEnd();
                            }
                            string rstr = _responderMethod(body);
                            byte[] buf = Encoding.UTF8.GetBytes(rstr);
                            // Set before writing, from the UTF-8 byte count rather than the
                            // character count, so a character like ä that takes two bytes is
                            // counted as two.
                            ctx.Response.ContentLength64 = buf.Length;
                            ctx.Response.OutputStream.Write(buf, 0, buf.Length);
                        }
                        catch (Exception e)
                        {
                            // A failing responder is only logged; the finally block still closes
                            // the stream, so the client gets a response without a body.
                            Debug.Log(e);
                        }
                        finally
                        {
                            // Closing the output stream is what completes the response for the
                            // client.
                            ctx.Response.OutputStream.Close();
                        }
                    }, _listener.GetContext());
                }
            }
            catch { }
        });
    }

    /// <summary>
    /// Stop ends listening and Close releases the listener, which cannot be started again
    /// afterwards.
    /// </summary>
    public void Stop()
    {
        _listener.Stop();
        _listener.Close();
    }
}
