namespace Tia.Core;

using System;
using System.Collections.Generic;
using System.Xml.Linq;

/* SCL tokens -> StructuredText network XML: builds the element tree the editor stores,
   finds its operands, and balances constructs. */
internal class SclNetwork
{
    private static readonly XNamespace StNs = "http://www.siemens.com/automation/Openness/SW/NetworkSource/StructuredText/v4";

    private readonly SclSource.Block _block;
    private readonly string _source;
    private readonly Func<string, string> _instanceOf;   /* a global instance DB's FB, null for any other name */
    private List<SclSource.Tok> _t;
    private int _p;
    private int _uid = 21;

    public SclNetwork(SclSource.Block block, Func<string, string> instanceOf = null)
    {
        _block = block;
        _source = block.Source;
        _instanceOf = instanceOf;
    }

    public XElement Build(List<SclSource.Tok> toks)
    {
        _t = toks;
        _p = 0;
        // Each Build restarts numbering at the same value, so a network's UIds never depend on
        // networks built before it.
        _uid = 21;
        var network = new XElement(StNs + "StructuredText");
        Seq(network, false);
        // The top-level Seq stops only at a ')' or ']' it has no opener for, so any token left
        // over is an unmatched closer.
        if (_p < _t.Count) throw SclSource.Error(_source, _t[_p].Pos, $"Unbalanced '{_t[_p].Text}' in SCL network.");
        return network;
    }

    private XElement E(string name, params object[] content)
    {
        var e = new XElement(StNs + name, content);
        // Arguments are evaluated before E runs, so nested children get lower UIds than their
        // parent. For Literal, ConstantValue gets n, Constant n+1 and Access n+2. Reordering
        // construction renumbers the output.
        e.Add(new XAttribute("UId", _uid++));
        return e;
    }

    private SclSource.Tok Cur => _p < _t.Count ? _t[_p] : null;

    private SclSource.Tok PeekCode(int from)
    {
        for (int i = from; i < _t.Count; i++) if (!_t[i].Trivia) return _t[i];
        return null;
    }

    private int NextCodeIndex(int from)
    {
        int i = from;
        while (i < _t.Count && _t[i].Trivia) i++;
        return i;
    }

    private static readonly HashSet<string> Keywords = new HashSet<string>(new[]
    {
        "IF", "THEN", "ELSE", "ELSIF", "END_IF", "CASE", "OF", "END_CASE", "FOR", "TO", "BY", "DO",
        "END_FOR", "WHILE", "END_WHILE", "REPEAT", "UNTIL", "END_REPEAT", "EXIT", "CONTINUE", "RETURN",
        "GOTO", "REGION", "END_REGION", "AND", "OR", "XOR", "NOT", "MOD"
    }, StringComparer.OrdinalIgnoreCase);

    /* IEC timer, counter and edge types: a local instance of one is called as an instruction,
       any other local FB instance as a block call. */
    internal static readonly HashSet<string> IecTypes = new HashSet<string>(new[]
    {
        "TON", "TOF", "TP", "TONR", "TON_TIME", "TOF_TIME", "TP_TIME", "TONR_TIME",
        "TON_LTIME", "TOF_LTIME", "TP_LTIME", "TONR_LTIME", "IEC_TIMER", "IEC_LTIMER",
        "CTU", "CTD", "CTUD", "CTU_INT", "CTD_INT", "CTUD_INT", "CTU_DINT", "CTD_DINT", "CTUD_DINT",
        "CTU_LINT", "CTD_LINT", "CTUD_LINT", "CTU_UINT", "CTD_UINT", "CTUD_UINT", "CTU_UDINT",
        "CTD_UDINT", "CTUD_UDINT", "CTU_ULINT", "CTD_ULINT", "CTUD_ULINT", "CTU_SINT", "CTD_SINT",
        "CTUD_SINT", "CTU_USINT", "CTD_USINT", "CTUD_USINT", "IEC_COUNTER", "R_TRIG", "F_TRIG"
    }, StringComparer.OrdinalIgnoreCase);

    /* parent: the node children are appended to; inArg: inside call args (stop at ',' or ')');
       inIndex: inside an array index (stop at ']' or ',').
       An operand following another operand with only trivia between them means a
       statement-final ';' is missing. */
    private void Seq(XElement parent, bool inArg, bool inIndex = false)
    {
        int depth = 0;                    /* ( and [ in this sequence */
        SclSource.Tok prev = null;

        while (_p < _t.Count)
        {
            var t = Cur;

            // depth is counted only within this sequence, so in "f(a, (b, c))" the inner ',' and
            // ')' do not end the argument.
            if (depth == 0 && (inArg && (t.IsSym(",") || t.IsSym(")")) || inIndex && (t.IsSym("]") || t.IsSym(","))))
                return;
            if (!inArg && !inIndex && depth == 0 && (t.IsSym(")") || t.IsSym("]"))) return;

            // prev skips trivia, so "a b" or "f(x) 5" on either side of a line break throws here.
            // An opening bracket is never an edge, so "a (" is not flagged.
            if (OperandEdge(prev, end: true) && OperandEdge(t, end: false))
                throw SclSource.NoSemicolon(_t, _p, _source);

            switch (t.Kind)
            {
                /* whitespace and comments are kept and don't count as the previous token */
                case SclSource.K.Ws:
                    parent.Add(E("Blank", new XAttribute("Num", t.Count)));
                    _p++;
                    continue;
                case SclSource.K.Nl:
                    parent.Add(E("NewLine", new XAttribute("Num", t.Count)));
                    _p++;
                    continue;
                case SclSource.K.Comment:
                case SclSource.K.BlockComment:
                    parent.Add(E("LineComment", new XAttribute("Inserted", t.Kind == SclSource.K.BlockComment ? "true" : "false"),
                        new XAttribute("NoClosingBracket", "false"), E("Text", t.Text)));
                    _p++;
                    continue;

                case SclSource.K.Num:
                case SclSource.K.Str:
                    parent.Add(Literal(t.Text, "LiteralConstant"));
                    _p++;
                    break;
                case SclSource.K.Typed:
                    parent.Add(Literal(t.Text, "TypedConstant"));
                    _p++;
                    break;
                case SclSource.K.Pct:
                    throw SclSource.Error(_source, t.Pos, $"Absolute address '{t.Text}' has no symbolic form — declare a tag for it and use the tag name.");

                case SclSource.K.Local:
                case SclSource.K.Global:
                    Operand(parent);
                    break;

                case SclSource.K.Id:
                    if (t.IsWord("TRUE") || t.IsWord("FALSE"))
                    {
                        parent.Add(Literal(t.Text.ToUpperInvariant(), "LiteralConstant"));
                        _p++;
                        break;
                    }
                    if (t.IsWord("REGION"))
                    {
                        /* the rest of the REGION line is its name, kept as one Text node */
                        parent.Add(E("Token", new XAttribute("Text", "REGION")));
                        _p++;
                        int end = _p;
                        while (end < _t.Count && _t[end].Kind != SclSource.K.Nl) end++;
                        // If REGION is followed directly by a newline, no Text is added. One
                        // leading blank is kept as Blank and the rest of the line becomes the
                        // name.
                        if (end > _p)
                        {
                            if (_t[_p].Kind == SclSource.K.Ws) { parent.Add(E("Blank", new XAttribute("Num", _t[_p].Count))); _p++; }
                            if (end > _p)
                                parent.Add(E("Text", _source.Substring(_t[_p].Pos, _t[end - 1].End - _t[_p].Pos).TrimEnd()));
                        }
                        // The newline is not consumed, so the next iteration emits it as NewLine.
                        _p = end;
                        break;
                    }
                    if (Keywords.Contains(t.Text))
                    {
                        parent.Add(E("Token", new XAttribute("Text", t.Text.ToUpperInvariant())));
                        _p++;
                        break;
                    }
                    Operand(parent);
                    break;

                case SclSource.K.Sym:
                    // This is the very next token, not the next code token, so "- 40" with a blank
                    // stays an operator and a constant.
                    var next = _p + 1 < _t.Count ? _t[_p + 1] : null;
                    /* a unary minus ahead of a numeral is one constant (:= -40; call args carry the same) */
                    if (t.IsSym("-") && next != null && next.Kind == SclSource.K.Num && IsUnaryPosition(prev))
                    {
                        parent.Add(Literal("-" + next.Text, "LiteralConstant"));
                        _p += 2;
                        // The folded numeral becomes prev, so an operand right after "-40" is
                        // still caught as a missing ';'.
                        t = next;
                        break;
                    }
                    if (t.IsSym("(") || t.IsSym("[")) depth++;
                    // A closer with no opener in this sequence is a stray one.
                    if ((t.IsSym(")") || t.IsSym("]")) && depth-- == 0) throw SclSource.Error(_source, t.Pos, $"Unbalanced '{t.Text}' in SCL network.");
                    parent.Add(E("Token", new XAttribute("Text", t.Text)));
                    _p++;
                    break;
            }
            // Trivia cases use continue and never reach this line, so prev is always the last code
            // token.
            prev = t;
        }
    }

    /* operands, literals and closing brackets mark where a statement may end or begin */
    private static bool OperandEdge(SclSource.Tok t, bool end)
    {
        if (t == null) return false;
        if (t.Kind == SclSource.K.Local || t.Kind == SclSource.K.Global || t.Kind == SclSource.K.Num
            || t.Kind == SclSource.K.Str || t.Kind == SclSource.K.Typed) return true;
        if (t.Kind == SclSource.K.Id) return !Keywords.Contains(t.Text);
        return end && (t.IsSym(")") || t.IsSym("]"));
    }

    /* '-' after a keyword (AND - 5), after any symbol other than ) or ], or at the start of the
       sequence. Only the simple literal is folded — a unary minus before a variable or call
       stays an operator token. */
    private static bool IsUnaryPosition(SclSource.Tok prev)
    {
        // In ":= -40" prev is ':=' and the minus folds. In "a - 5" prev is an operand and it stays
        // subtraction.
        return prev == null || (prev.Kind == SclSource.K.Sym && !prev.IsSym(")") && !prev.IsSym("]"))
            || (prev.Kind == SclSource.K.Id && Keywords.Contains(prev.Text));
    }

    private XElement Literal(string value, string scope)
    {
        return E("Access", new XAttribute("Scope", scope), E("Constant", E("ConstantValue", value)));
    }

    /* a name as a Component: quoted names carry HasQuotes=true, bare names don't. */
    private XElement Component(SclSource.Tok t, bool quoted)
    {
        var c = E("Component", new XAttribute("Name", t.Text));
        if (quoted) c.Add(E("BooleanAttribute", new XAttribute("Name", "HasQuotes"), "true"));
        return c;
    }

    private void Operand(XElement parent)
    {
        var t = Cur;
        bool local = t.Kind == SclSource.K.Local || (t.Kind == SclSource.K.Id && _block.Find(t.Text) != null);
        var member = local ? _block.Find(t.Text) : null;

        /* inside an FC body the function's own name stands for its return value */
        if (local && member == null && _block.Kind == "FC" && _block.ReturnType != "Void"
            && string.Equals(t.Text, _block.Name, StringComparison.OrdinalIgnoreCase))
            t = new SclSource.Tok { Kind = SclSource.K.Local, Text = "Ret_Val", Pos = t.Pos, End = t.End };

        // Trivia is skipped, so "f (x)" is still a call.
        var next = PeekCode(_p + 1);
        if (next != null && next.IsSym("("))
        {
            Call(parent, t, local, member);
            return;
        }

        /* a declared constant is accessed as a local constant */
        if (member != null && member.Section == "Constant")
        {
            parent.Add(E("Access", new XAttribute("Scope", "LocalConstant"), E("Constant", new XAttribute("Name", t.Text))));
            _p++;
            return;
        }

        var symbol = E("Symbol");
        parent.Add(E("Access", new XAttribute("Scope", local ? "LocalVariable" : "GlobalVariable"), symbol));
        var first = Component(t, t.Kind == SclSource.K.Global);
        symbol.Add(first);
        _p++;

        while (true)
        {
            var c = Cur;
            if (c != null && c.IsSym("["))
            {
                first.Add(E("Token", new XAttribute("Text", "[")));
                _p++;
                while (true)
                {
                    Seq(first, false, inIndex: true);
                    // The error points at the network's first token, not at the '['.
                    if (Cur == null) throw SclSource.Error(_source, _t[0].Pos, "Unclosed '[' in SCL network.");
                    // Seq stopped on ']' or ','. That token is stored inside the component, and
                    // ',' starts the next index, as in "a[i, j]".
                    first.Add(E("Token", new XAttribute("Text", Cur.Text)));
                    _p++;
                    if (_t[_p - 1].IsSym("]"))
                    {
                        break;
                    }
                }
                continue;
            }

            /* structure member */
            if (c != null && c.IsSym("."))
            {
                // This is the raw next token, so a '.' followed by trivia is not a member access
                // and is left for Seq.
                var after = _p + 1 < _t.Count ? _t[_p + 1] : null;
                // A trailing '.' is not consumed and Seq emits it as a plain token.
                if (after == null) return;
                if (after.Kind == SclSource.K.Id && PeekCode(_p + 2) != null && PeekCode(_p + 2).IsSym("("))
                {
                    /* method call: "Do.Feed(40);" writes as Access(Do, Token ".", Instruction Name="FEED") */
                    parent.Add(E("Token", new XAttribute("Text", ".")));
                    _p++;
                    Args(parent, E("Instruction", new XAttribute("Name", after.Text.ToUpperInvariant())));
                    return;
                }
                if (after.Kind == SclSource.K.Id || after.Kind == SclSource.K.Global)
                {
                    symbol.Add(E("Token", new XAttribute("Text", ".")));
                    first = Component(after, after.Kind == SclSource.K.Global);
                    symbol.Add(first);
                    _p += 2;
                    continue;
                }
                // A '%' part after '.', such as a bit access, is kept as a raw token rather than a
                // Component.
                if (after.Kind == SclSource.K.Pct)
                {
                    symbol.Add(E("Token", new XAttribute("Text", ".")));
                    symbol.Add(E("Token", new XAttribute("Text", after.Text)));
                    _p += 2;
                    continue;
                }
            }

            return;
        }
    }

    private void Call(XElement parent, SclSource.Tok head, bool isLocal, SclSource.Member member)
    {
        /* standard instruction: CONCAT(...) */
        if (head.Kind == SclSource.K.Id && !isLocal)
        {
            Args(parent, E("Instruction", new XAttribute("Name", head.Text.ToUpperInvariant())));
            return;
        }

        /* a local IEC timer, counter or edge instance called directly: "t1(IN := x, PT := T#1s)" */
        if (isLocal && member != null && IecTypes.Contains(member.Type))
        {
            parent.Add(E("Access", new XAttribute("Scope", "LocalVariable"), E("Symbol", Component(head, quoted: false))));
            Args(parent, E("Instruction"));
            return;
        }

        /* block call: a local instance or a global instance DB names its FB type, anything else is a
           global FC named by itself */
        string fb = isLocal ? member?.Type.Trim('"') : _instanceOf?.Invoke(head.Text);
        bool instance = isLocal || fb != null;
        var callInfo = E("CallInfo", new XAttribute("BlockType", instance ? "FB" : "FC"));
        // Quoted type names are stored without their quotes.
        if (!instance || fb != null) callInfo.Add(new XAttribute("Name", fb ?? head.Text));
        if (instance) callInfo.Add(E("Instance", new XAttribute("Scope", isLocal ? "LocalVariable" : "GlobalVariable"),
            Component(head, quoted: head.Kind == SclSource.K.Global)));
        Args(parent, callInfo);
    }

    /* callNode is the Instruction or CallInfo; the Access(Call, callNode) wrapper and the arg
       sequence live here once — method calls on variable fields share the path. */
    private void Args(XElement parent, XElement callNode)
    {
        parent.Add(E("Access", new XAttribute("Scope", "Call"), callNode));
        // Precondition: _p is on the callee's name token. This skips the name and any trivia to
        // reach '('.
        _p = NextCodeIndex(_p + 1);
        callNode.Add(E("Token", new XAttribute("Text", "(")));
        _p++;

        while (true)
        {
            var t = Cur;
            // Running out of tokens before ')' means the call was never closed. The position
            // reported is the network's start.
            if (t == null) throw SclSource.Error(_source, _t[0].Pos, "Unclosed call in SCL network.");
            if (t.Kind == SclSource.K.Ws) { callNode.Add(E("Blank", new XAttribute("Num", t.Count))); _p++; continue; }
            if (t.Kind == SclSource.K.Nl) { callNode.Add(E("NewLine", new XAttribute("Num", t.Count))); _p++; continue; }
            if (t.Kind == SclSource.K.Comment || t.Kind == SclSource.K.BlockComment) { callNode.Add(E("LineComment", new XAttribute("Inserted", t.Kind == SclSource.K.BlockComment ? "true" : "false"), new XAttribute("NoClosingBracket", "false"), E("Text", t.Text))); _p++; continue; }
            if (t.IsSym(")")) { callNode.Add(E("Token", new XAttribute("Text", ")"))); _p++; return; }
            if (t.IsSym(",")) { callNode.Add(E("Token", new XAttribute("Text", ","))); _p++; continue; }

            var look = PeekCode(_p + 1);
            if (t.Kind == SclSource.K.Id && look != null && (look.IsSym(":=") || look.IsSym("=>")))
            {
                var param = E("Parameter", new XAttribute("Name", t.Text));
                callNode.Add(param);
                _p = NextCodeIndex(_p + 1);   /* trivia between the name and the operator is dropped */
                param.Add(E("Token", new XAttribute("Text", look.Text)));
                _p++;
                // Seq returns on ',' or ')' at its own depth 0 and leaves that token for this
                // loop.
                Seq(param, inArg: true);
                continue;
            }

            var np = E("NamelessParameter");
            callNode.Add(np);
            Seq(np, inArg: true);
            continue;
        }
    }
}
