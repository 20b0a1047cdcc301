/*
 * Picks the pair of text encodings for an SMPP data coding. GetEncoding starts from the default
 * returned by Encoding.GetEncoding(0), replaces it with the mapper's choice when a mapper exists,
 * and uses that encoding for both Client and Server. For 7-bit codings it then swaps Server for a
 * GSMPackedEncoding. When user data headers carry national language shift elements, the last
 * single shift picks the extension table and the last locking shift picks the character table. Any
 * table not chosen comes from BasicCharsetMap, and both encodings are rebuilt from the result.
 * Languages without a table raise NotSupportedException.
 */
using Solsanex.SMPP.Common;
using Solsanex.SMPP.Headers;
using System;
using System.Text;

namespace Solsanex.SMPP.Encodings
{
    internal class EncodingDetector
    {
        /// <summary>
        /// May be null; GetEncoding then keeps the default encoding from Encoding.GetEncoding(0).
        /// </summary>
        private readonly EncodingMapper _mapper;

	    public EncodingDetector(EncodingMapper mapper)
	    {
	        _mapper = mapper;
	    }

	    /// <summary>
	    /// Builds the pair in three stages, each able to overwrite the previous one: mapper choice,
	    /// 7-bit packing, then national language tables. The headers argument is optional; leaving
	    /// it null skips the last stage.
	    /// </summary>
	    public TextEncoding GetEncoding(DataCodings dataCoding, UserDataHeaderCollection headers = null)
	    {
	        // The detector should always return a valid encoding
            var encoding = Encoding.GetEncoding(0);
	        if (_mapper != null)
	            encoding = _mapper.GetMappedEncoding(dataCoding);

	        // Both properties start as the same instance, so a non-7-bit coding with no shift
	        // headers returns one encoding used twice.
	        var pair = new TextEncoding {
	            Client = encoding,
	            Server = encoding
	        };

	        if (Is7BitDataCoding(dataCoding))
	        {
                // A GSMEncoding from the mapper is passed on to the packed encoding; any other
                // mapped encoding is dropped from Server in favour of a parameterless
                // GSMPackedEncoding.
                if (pair.Client is GSMEncoding)
                    pair.Server = new GSMPackedEncoding(pair.Client as GSMEncoding);
                else
                    pair.Server = new GSMPackedEncoding();
            }

            // A null or empty collection leaves the pair exactly as built above.
            if (headers != null && headers.Count > 0)
	        {
                // we should declare new character maps into the 7bit encodings
                char[] charSet = null;
                // Both tables stay null unless a matching header is found, and a null table is
                // replaced by the default one when the encodings are rebuilt.
                char[] extSet = null;

                // NationalLanguageSingleShift
                var nlss = headers.Of<NationalLanguageSingleShift>();
                if (nlss != null && nlss.Count > 0)
                {
                    // Only the last element counts: headers holding single shifts for Turkish and
                    // then Spanish yield the Spanish extension table.
                    switch (nlss[nlss.Count - 1].Language)
                    {
                        case NationalLanguage.Default:
                            // Default still assigns a table, so a default-language header is
                            // enough to trigger the rebuild below and replace whatever the mapper
                            // chose.
                            extSet = new BasicCharsetMap().ExtensionSet;
                            break;

                        case NationalLanguage.Turkish:
                            extSet = new TurkishCharsetMap().ExtensionSet;
                            break;

                        case NationalLanguage.Spanish:
                            extSet = new SpanishCharsetMap().ExtensionSet;
                            break;

                        case NationalLanguage.Portuguese:
                            extSet = new PortugueseCharsetMap().ExtensionSet;
                            break;

                        // Language is cast from a raw header byte, so any value can arrive here;
                        // each listed language and every unnamed value ends in
                        // NotSupportedException, and the exception propagates out of GetEncoding.
                        case NationalLanguage.Bengali:
                            throw new NotSupportedException("Bengali National Language is not supported yet. Please ask SolsaNex support for updates.");

                        case NationalLanguage.Gujarati:
                            throw new NotSupportedException("Gujarati National Language is not supported yet. Please ask SolsaNex support for updates.");

                        case NationalLanguage.Hindi:
                            throw new NotSupportedException("Hindi National Language is not supported yet. Please ask SolsaNex support for updates.");

                        case NationalLanguage.Kannada:
                            throw new NotSupportedException("Kannada National Language is not supported yet. Please ask SolsaNex support for updates.");

                        case NationalLanguage.Malayalam:
                            throw new NotSupportedException("Malayalam National Language is not supported yet. Please ask SolsaNex support for updates.");

                        case NationalLanguage.Oriya:
                            throw new NotSupportedException("Oriya National Language is not supported yet. Please ask SolsaNex support for updates.");

                        case NationalLanguage.Punjabi:
                            throw new NotSupportedException("Punjabi National Language is not supported yet. Please ask SolsaNex support for updates.");

                        case NationalLanguage.Tamil:
                            throw new NotSupportedException("Tamil National Language is not supported yet. Please ask SolsaNex support for updates.");

                        case NationalLanguage.Telugu:
                            throw new NotSupportedException("Telugu National Language is not supported yet. Please ask SolsaNex support for updates.");

                        case NationalLanguage.Urdu:
                            throw new NotSupportedException("Urdu National Language is not supported yet. Please ask SolsaNex support for updates.");

                        default:
                            throw new NotSupportedException("The specified National Language is not supported yet. Please ask SolsaNex support for updates.");
                    }
                }

                // NationalLanguageLockingShift
                var nlls = headers.Of<NationalLanguageLockingShift>();
                if (nlls != null && nlls.Count > 0)
                {
                    // Same rule as for single shifts: the last locking shift element decides the
                    // main character table.
                    switch (nlls[nlls.Count - 1].Language)
                    {
                        case NationalLanguage.Default:
                            charSet = new BasicCharsetMap().CharacterSet;
                            break;

                        case NationalLanguage.Turkish:
                            charSet = new TurkishCharsetMap().CharacterSet;
                            break;

                        case NationalLanguage.Spanish:
                            charSet = new SpanishCharsetMap().CharacterSet;
                            break;

                        case NationalLanguage.Portuguese:
                            charSet = new PortugueseCharsetMap().CharacterSet;
                            break;

                        case NationalLanguage.Bengali:
                            throw new NotSupportedException("Bengali National Language is not supported yet. Please ask SolsaNex support for updates.");

                        case NationalLanguage.Gujarati:
                            throw new NotSupportedException("Gujarati National Language is not supported yet. Please ask SolsaNex support for updates.");

                        case NationalLanguage.Hindi:
                            throw new NotSupportedException("Hindi National Language is not supported yet. Please ask SolsaNex support for updates.");

                        case NationalLanguage.Kannada:
                            throw new NotSupportedException("Kannada National Language is not supported yet. Please ask SolsaNex support for updates.");

                        case NationalLanguage.Malayalam:
                            throw new NotSupportedException("Malayalam National Language is not supported yet. Please ask SolsaNex support for updates.");

                        case NationalLanguage.Oriya:
                            throw new NotSupportedException("Oriya National Language is not supported yet. Please ask SolsaNex support for updates.");

                        case NationalLanguage.Punjabi:
                            throw new NotSupportedException("Punjabi National Language is not supported yet. Please ask SolsaNex support for updates.");

                        case NationalLanguage.Tamil:
                            throw new NotSupportedException("Tamil National Language is not supported yet. Please ask SolsaNex support for updates.");

                        case NationalLanguage.Telugu:
                            throw new NotSupportedException("Telugu National Language is not supported yet. Please ask SolsaNex support for updates.");

                        case NationalLanguage.Urdu:
                            throw new NotSupportedException("Urdu National Language is not supported yet. Please ask SolsaNex support for updates.");

                        default:
                            throw new NotSupportedException("The specified National Language is not supported yet. Please ask SolsaNex support for updates.");
                    }
                }

                // Every switch branch either assigns a table or throws, so this is true whenever
                // at least one shift header exists. The rebuild does not consult Is7BitDataCoding.
                if (charSet != null || extSet != null)
                {
                    //update the gsm0338/ascii encodings
                    var defCharset = new BasicCharsetMap();
                    // With only a Turkish single shift present, charSet is still null, so the
                    // default character table is combined with the Turkish extension table.
                    pair.Client = new GSMEncoding(charSet ?? defCharset.CharacterSet, extSet ?? defCharset.ExtensionSet);
                    // Server is rebuilt from the same tables as Client, replacing the packed
                    // encoding chosen earlier.
                    pair.Server = new GSMPackedEncoding(charSet ?? defCharset.CharacterSet, extSet ?? defCharset.ExtensionSet);
                }
	        }

	        return pair;
	    }

	    /// <summary>
	    /// True only when the coding shares no bit with either OctetUnspecified or UCS2; a coding
	    /// that carries any bit from those flags counts as not 7-bit.
	    /// </summary>
	    internal static bool Is7BitDataCoding(DataCodings dataCoding)
	    {
            return (dataCoding & (DataCodings.OctetUnspecified | DataCodings.UCS2)) == 0;
        }
    }

    /// <summary>
    /// Result of GetEncoding; both members are settable and may refer to the same Encoding
    /// instance.
    /// </summary>
    internal class TextEncoding
    {
        public Encoding Client { get; set; }

        public Encoding Server { get; set; }
    }
}
