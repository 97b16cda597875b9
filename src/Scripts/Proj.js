// The pages' client: l10n tokens, lists from `source`, the query grid, and the surgery-record form dialog.
var l10n_Common = {
    query: 'Query', prev: 'Previous', next: 'Next', save: 'Save', pageSize: 'Rows per page', page: 'Page', edit: 'Edit',
    noDataFound: 'No data found.', saveSuccess: 'Saved.', saveFailed: 'Save failed.', updateSuccess: 'Updated.', updateFailed: 'Update failed.'
};
var l10n_Basic_mnt_05 = {
    title: 'Surgery records', detail: 'Record', HOSPITAL_ID: 'Hospital', PATIENT_ID: 'Patient ID', PATIENT_NAME: 'Patient name',
    Medical_Record_Number: 'Medical record no.', GENDER: 'Gender', BIRTH_DATE: 'Birth date', RACE_ID: 'Race', TEL: 'Phone', TEL1: 'Phone 2',
    TEL2: 'Phone 3', ADDR: 'Address', Trans_ID: 'Trans ID', Operative_No: 'Operative no.', Doctor: 'Doctor', SGY_SURGERYNAME: 'Surgery',
    Date_of_Admission: 'Admission', Date_of_Discharge: 'Discharge', Function: 'Function', btnVerify: 'Verify', btnUnverify: 'Unverify'
};
var l10n_Word_BSC = {};

// {l10n_X.key} and @l10n_X.key@ show l10n_X[key], else key
function l10n(s) {
    return String(s).replace(/\{(l10n_\w+)\.(\w+)\}|@(l10n_\w+)\.(\w+)@/g, function (all, d1, k1, d2, k2) {
        var dict = window[d1 || d2] || {}, key = k1 || k2;
        return dict[key] !== undefined ? dict[key] : key;
    });
}

function translate(root) {
    var walker = document.createTreeWalker(root, NodeFilter.SHOW_TEXT), node;
    while ((node = walker.nextNode())) if (node.nodeValue.indexOf('l10n_') >= 0) node.nodeValue = l10n(node.nodeValue);
    root.querySelectorAll('[l10n]').forEach(function (e) {
        if (e.tagName == 'INPUT') e.value = l10n(e.getAttribute('l10n')); else e.textContent = l10n(e.getAttribute('l10n'));
    });
}

function decode(s) {
    var e = document.createElement('textarea');
    e.innerHTML = s == null ? '' : s;
    return e.value;
}

// an element with `source` holds a select posted under the element's id
function buildList(e) {
    var select = document.createElement('select');
    select.name = e.id;
    select.disabled = e.hasAttribute('disabled');
    if (e.getAttribute('firstempty') == 'true') select.add(new Option('', ''));
    JSON.parse(e.getAttribute('source')).forEach(function (item) { select.add(new Option(l10n(item.text), item.value)); });
    select.value = e.getAttribute('value') || select.value;
    e.appendChild(select);
}

function field(id) {
    var e = document.getElementById(id);
    return e && e.hasAttribute('source') ? e.querySelector('select') : e;
}

function val(id) {
    var e = field(id);
    return e ? e.value : '';
}

function post(data, done) {
    var xhr = new XMLHttpRequest(), body = [];
    for (var key in data) body.push(encodeURIComponent(key) + '=' + encodeURIComponent(data[key]));
    xhr.open('POST', page.getAttribute('url'));
    xhr.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded');
    xhr.onload = function () { done(xhr.responseText); };
    xhr.send(body.join('&'));
}

function showMsg(text) {
    var msg = JSON.parse(text), div = document.getElementById('divMsg');
    div.className = msg.kind;
    div.textContent = l10n(msg.msg).replace(/<br\/>/g, ' ');
}

var page = document.getElementById('Basic_mnt_05'), params = JSON.parse(page.getAttribute('params')),
    columns = JSON.parse(page.getAttribute('column')), pageIndex = 0, pageCount = 0, detail = {};

// Query: countJSon, then loadJSon for one page
function query(index) {
    var data = { size: val('qrySize'), index: index, column: params.column, order: params.order };
    ['qryDoctor_ID', 'qryPATIENT_ID', 'qryPATIENT_NAME', 'qryDate_of_AdmissionS', 'qryDate_of_AdmissionE', 'qryDate_of_DischargeS',
        'qryDate_of_DischargeE'].forEach(function (id) { data[id] = val(id); });
    data.action = 'countJSon';
    post(data, function (count) {
        pageIndex = index;
        pageCount = Math.ceil(parseInt(count, 10) / data.size) || 0;
        data.action = 'loadJSon';
        post(data, fillGrid);
    });
}

function fillGrid(text) {
    var grid = document.getElementById('divGrid'), html = '<table class="GridView"><tr>';
    for (var key in columns) html += '<th>' + l10n(columns[key]) + '</th>';
    html += '</tr>';
    if (text.charAt(0) != '[') {
        grid.innerHTML = html + '</table><p>' + l10n(text) + '</p>';
        document.getElementById('divPager').className = 'hide';
        return;
    }
    JSON.parse(text).forEach(function (row) {
        html += '<tr>';
        for (var key in columns) {
            var cell = row[key] == null ? '' : String(row[key]);
            if (key == 'Function') cell = '<a href="?value=' + encodeURIComponent(decode(cell.split('|||')[1])) + '">' + l10n(cell.split('|||')[0]) + '</a>';
            html += '<td>' + cell + '</td>';
        }
        html += '</tr>';
    });
    grid.innerHTML = html + '</table>';
    document.getElementById('divPager').className = '';
    document.getElementById('spanPage').textContent = l10n_Common.page + ' ' + (pageIndex + 1) + ' / ' + pageCount;
    document.getElementById('btnPrev').disabled = pageIndex == 0;
    document.getElementById('btnNext').disabled = pageIndex + 1 >= pageCount;
}

// the record: qryDetail gives the detail row, then |||, then the forms map
function loadDetail(key) {
    post({ action: 'qryDetail', value: key }, function (text) {
        var parts = text.split('|||'), map = document.getElementById('divSurgeryMap');
        if (parts[0].charAt(0) == '[') {
            detail = JSON.parse(parts[0])[0];
            for (var name in detail) ['txt', 'div', 'select'].forEach(function (prefix) {
                var e = field(prefix + name);
                if (e) e.value = decode(detail[name]);
            });
            // the forms in CP_VERIFY are read-only
            var verified = ',' + detail.CP_VERIFY + ',';
            document.querySelectorAll('#dialogSurgeryForm input').forEach(function (e) {
                e.readOnly = verified.indexOf(',' + e.getAttribute('form-name') + ',') >= 0;
            });
        } else {
            document.getElementById('divMsg').textContent = l10n(parts[0]);
        }
        map.innerHTML = parts.slice(1).join('|||');
        translate(map);
        map.querySelectorAll('.btnVerify, .btnUnverify').forEach(function (btn) {
            btn.onclick = function () {
                var vkey = btn.parentNode.querySelector('input[type=hidden]').value;
                post({ action: 'doVerify', vkey: vkey, status: btn.className.indexOf('btnVerify') >= 0 ? 'Y' : 'N' }, function (answer) {
                    showMsg(answer);
                    loadDetail(key);
                });
            };
        });
    });
}

// the form dialog: a fieldset per form of `menu`, a text box per field of `content`
function buildDialog(dialog) {
    var fields = JSON.parse(dialog.getAttribute('content'));
    JSON.parse(dialog.getAttribute('menu')).forEach(function (form) {
        var fieldset = document.createElement('fieldset');
        fieldset.innerHTML = '<legend></legend>';
        fieldset.firstChild.textContent = form.CP_SURGERYGROUP + ': ' + form.CP_TABLENAME.replace(/_/g, ' ');
        fields.forEach(function (f) {
            if (f.CP_TABLENAME != form.CP_TABLENAME) return;
            var span = document.createElement('span'), input = document.createElement('input');
            span.className = 'field';
            span.innerHTML = '<label></label>';
            span.firstChild.textContent = f.CP_COLUMNNAME.replace(/_/g, ' ');
            input.id = (f.CP_TYPE == 0 ? 'div' : 'txt') + f.CP_TABLENAME + '_' + f.CP_COLUMNNAME;
            input.setAttribute('form-name', f.CP_TABLENAME);
            span.appendChild(input);
            fieldset.appendChild(span);
        });
        dialog.appendChild(fieldset);
    });
}

function save() {
    var data = { action: 'doSave', hidKEY: detail.KEY, selectSM_SURGERYID: val('selectSM_SURGERYID') };
    document.querySelectorAll('#dialogSurgeryForm input').forEach(function (e) { data[e.id] = e.value; });
    post(data, showMsg);
}

translate(document.body);
document.title = l10n(document.title);
document.querySelectorAll('[source]').forEach(buildList);
document.getElementById('btnQuery').onclick = function () { query(0); };
document.getElementById('btnPrev').onclick = function () { query(pageIndex - 1); };
document.getElementById('btnNext').onclick = function () { query(pageIndex + 1); };
document.getElementById('btnSave').onclick = save;
var recordKey = new URLSearchParams(location.search).get('value');
if (recordKey) {
    document.getElementById('fsDetail').className = '';
    buildDialog(document.getElementById('dialogSurgeryForm'));
    loadDetail(recordKey);
}
