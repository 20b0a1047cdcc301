// Stand-in for PayPal (a billing service): the NVP API (POST /nvp: SetExpressCheckout,
// GetExpressCheckoutDetails, DoExpressCheckoutPayment, DoDirectPayment) and the checkout page where a payer
// approves an express checkout (GET /checkout?token=). It keeps the checkouts it opens and answers from them,
// but approves no payment: no payer ID is ever given and every card payment is refused, so every payment
// stays unpaid. Only a test's own in-process call of Approve() marks a checkout as approved by a payer.
// Served on 127.0.0.1 over plain HTTP.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace SeldaLix.Stubs.PaypalApi
{
	public class PaypalApi : IDisposable
	{
		class Checkout
		{
			public decimal Amount;
			public string Currency, ReturnUrl, PayerId;
			public bool Paid;
		}

		/// <summary>The METHOD of every API request received, in order.</summary>
		public readonly List<string> Requests = new List<string> ();
		public readonly int Port;
		public string ApiUrl => "http://127.0.0.1:" + Port + "/nvp";
		public string CheckoutUrl => "http://127.0.0.1:" + Port + "/checkout?token=";

		readonly Dictionary<string, Checkout> _checkouts = new Dictionary<string, Checkout> ();
		readonly HttpListener _listener = new HttpListener ();

		public PaypalApi (int port = 0)
		{
			if (port == 0) {
				var l = new TcpListener (IPAddress.Loopback, 0);
				l.Start ();
				port = ((IPEndPoint) l.LocalEndpoint).Port;
				l.Stop ();
			}
			Port = port;
			_listener.Prefixes.Add ("http://127.0.0.1:" + Port + "/");
			_listener.Start ();
			new Thread (Serve) { IsBackground = true, Name = "PaypalApi" }.Start ();
		}

		/// <summary>For a test only: the payer approves the checkout (it gets a payer ID).</summary>
		public void Approve (string token)
		{
			lock (_checkouts)
				_checkouts [token].PayerId = "PAYER" + Math.Abs (token.GetHashCode ());
		}

		void Serve ()
		{
			while (_listener.IsListening) {
				HttpListenerContext ctx;
				try {
					ctx = _listener.GetContext ();
				} catch (Exception) {
					return;
				}
				string body, type = "text/plain";
				try {
					if (ctx.Request.Url.AbsolutePath == "/checkout") {
						body = CheckoutPage (ctx.Request.QueryString ["token"]);
						type = "text/html";
					} else {
						string posted = new StreamReader (ctx.Request.InputStream).ReadToEnd ();
						body = ToNvp (Api (HttpUtility.ParseQueryString (posted)));
					}
				} catch (Exception ex) {
					body = ToNvp (Failure ("10001", ex.Message));
				}
				var bytes = Encoding.UTF8.GetBytes (body);
				ctx.Response.ContentType = type;
				ctx.Response.ContentLength64 = bytes.Length;
				ctx.Response.OutputStream.Write (bytes, 0, bytes.Length);
				ctx.Response.Close ();
			}
		}

		string CheckoutPage (string token)
		{
			Checkout c;
			lock (_checkouts)
				_checkouts.TryGetValue (token ?? "", out c);
			if (c == null)
				return "<html><body>unknown checkout</body></html>";
			return string.Format ("<html><body>PayPal stand-in: payment {0} of {1} {2} is not paid (this stand-in approves no payment). <a href='{3}'>back</a></body></html>",
				HttpUtility.HtmlEncode (token), c.Amount.ToString ("0.00", CultureInfo.InvariantCulture), HttpUtility.HtmlEncode (c.Currency), HttpUtility.HtmlAttributeEncode (c.ReturnUrl + "?token=" + token));
		}

		static NameValueCollection Failure (string code, string message)
		{
			return new NameValueCollection { { "ACK", "Failure" }, { "L_ERRORCODE0", code }, { "L_SHORTMESSAGE0", message }, { "L_LONGMESSAGE0", message } };
		}

		NameValueCollection Api (NameValueCollection q)
		{
			string method = q ["METHOD"];
			lock (Requests)
				Requests.Add (method);
			Checkout c = null;
			string token = q ["TOKEN"];
			if (token != null)
				lock (_checkouts)
					if (!_checkouts.TryGetValue (token, out c))
						return Failure ("10410", "Invalid token");
			var r = new NameValueCollection { { "ACK", "Success" }, { "TIMESTAMP", DateTime.UtcNow.ToString ("s") + "Z" } };
			switch (method) {
			case "SetExpressCheckout":
				decimal amount = decimal.Parse (q ["PAYMENTREQUEST_0_AMT"] ?? "0", CultureInfo.InvariantCulture);
				if (amount <= 0)
					return Failure ("10401", "Order total is invalid");
				token = "EC-" + Guid.NewGuid ().ToString ("N").Substring (0, 17).ToUpperInvariant ();
				lock (_checkouts)
					_checkouts [token] = new Checkout { Amount = amount, Currency = q ["PAYMENTREQUEST_0_CURRENCYCODE"] ?? "USD", ReturnUrl = q ["RETURNURL"] };
				r ["TOKEN"] = token;
				return r;
			case "GetExpressCheckoutDetails":
				if (c == null)
					return Failure ("10410", "Invalid token");
				r ["TOKEN"] = token;
				r ["CHECKOUTSTATUS"] = c.Paid ? "PaymentActionCompleted" : "PaymentActionNotInitiated";
				if (c.PayerId != null)
					r ["PAYERID"] = c.PayerId;
				r ["PAYMENTREQUEST_0_AMT"] = c.Amount.ToString ("0.00", CultureInfo.InvariantCulture);
				r ["PAYMENTREQUEST_0_CURRENCYCODE"] = c.Currency;
				return r;
			case "DoExpressCheckoutPayment":
				if (c == null || c.PayerId == null || c.PayerId != q ["PAYERID"])
					return Failure ("10419", "Express Checkout PayerID is missing: the payer has not approved the payment");
				if (c.Paid)
					return Failure ("10415", "A successful transaction has already been completed for this token");
				c.Paid = true;
				r ["PAYMENTINFO_0_TRANSACTIONID"] = Guid.NewGuid ().ToString ("N").Substring (0, 17).ToUpperInvariant ();
				r ["PAYMENTINFO_0_PAYMENTSTATUS"] = "Completed";
				r ["PAYMENTINFO_0_AMT"] = c.Amount.ToString ("0.00", CultureInfo.InvariantCulture);
				r ["PAYMENTINFO_0_FEEAMT"] = Math.Round (c.Amount * 0.029m + 0.30m, 2).ToString ("0.00", CultureInfo.InvariantCulture);
				r ["PAYMENTINFO_0_CURRENCYCODE"] = c.Currency;
				return r;
			case "DoDirectPayment":
				return Failure ("10417", "The transaction cannot complete: the card payment is not paid");
			default:
				return Failure ("81002", "Unspecified Method");
			}
		}

		static string ToNvp (NameValueCollection r)
		{
			var sb = new StringBuilder ();
			foreach (string k in r.AllKeys)
				sb.Append (sb.Length == 0 ? "" : "&").Append (k).Append ('=').Append (HttpUtility.UrlEncode (r [k]));
			return sb.ToString ();
		}

		public void Dispose ()
		{
			try {
				_listener.Stop ();
				_listener.Close ();
			} catch (ObjectDisposedException) {
			}
		}

		static void Main (string [] args)
		{
			using (var s = new PaypalApi (args.Length > 0 ? int.Parse (args [0]) : 0)) {
				Console.WriteLine ("PayPal stand-in (every payment unpaid): PaypalApiUrl {0}, PaypalCheckoutUrl {1}", s.ApiUrl, s.CheckoutUrl);
				Thread.Sleep (Timeout.Infinite);
			}
		}
	}
}
