/*
 * Creates invoices on an in-memory Lightning node and shows the price list on a canvas Text.
 * AddInvoice and GetWeatherInvoice both end in LndNode.AddInvoice and return only the payment
 * request. update_canvas pulls the price list from the PaymentsHttpServer that Setup wires in.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Donner;

public class WeatherLndClient : MonoBehaviour
{
    public float price_freeze_monster_multiply = 1;
    public float price_star_multiply = 1;
    public float price_dark_multiply = 1;
    public float price_swap_multiply = 1;
    public float price_invisible_multiply = 1;
    public float price_freeze_multiply = 1;
    public float price_angry_multiply = 1;
    public float price_black_multiply = 1;
    public float price_attack_multiply = 1;
    public float price_soldier_multiply = 1;
    public float price_chat_multiply = 1;
    public float price_music_multiply = 1;
    public float price_disco_multiply = 1;
    public float price_openCage_multiply = 1;
    public Text canvas_text;
    public PaymentsHttpServer payments_server;
    private LndNode node = new LndNode();

    public Task<string> AddInvoice(int value, string memo)
    {
        // The node call runs synchronously, so the task is already complete. The full invoice,
        // with its preimage, stays only in the node's dictionary, keyed by the hex hash.
        return Task.FromResult(node.AddInvoice(value, memo).payment_request);
    }
    public Task<string> GetWeatherInvoice(string memo, int value)
    {
        return AddInvoice(value, memo);
    }
    public void update_canvas()
    {
        canvas_text.text = payments_server.SendResponse("updatePrice");
    }
}
