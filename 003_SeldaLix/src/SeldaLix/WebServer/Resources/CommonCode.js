
// Client side of the s3* placeholders (ClientSideBindingProcedures): reads, writes, commands,
// uploads and downloads through /API/{path} (ServerSideBindingProcedures.ProcessApiRequest).

function s3_request(method, url, body, onDone, statusId) {
  var xhr = new XMLHttpRequest();
  xhr.open(method, url, true);
  xhr.onreadystatechange = function () {
    if (xhr.readyState != 4) return;
    var status = statusId ? document.getElementById(statusId) : null;
    if (xhr.status >= 200 && xhr.status < 300) {
      var redirect = xhr.getResponseHeader('S3-Redirect');
      if (redirect) { window.location = redirect; return; }
      if (onDone) onDone(xhr.responseText);
    } else {
      var message = 'error: ' + (xhr.responseText || xhr.status);
      if (status) { status.style.display = 'inline'; status.style.color = 'red'; status.innerHTML = ''; status.appendChild(document.createTextNode(message)); }
      else alert(message);
    }
  };
  xhr.send(body);
}

function s3_refreshPage() { window.location.reload(); }

function s3_afterSave(saveId, refreshPage) {
  if (refreshPage) { s3_refreshPage(); return; }
  var e = document.getElementById(saveId);
  if (e) e.style.display = 'none';
}

// the table (with its dataApiUrl) that holds an element
function s3_tableOf(element) {
  while (element && !(element.tagName == 'TABLE' && element.getAttribute('dataApiUrl'))) element = element.parentNode;
  return element;
}

function s3_rowUrl(elementId, rowId, path) {
  var table = s3_tableOf(document.getElementById(elementId));
  return table.getAttribute('dataApiUrl') + '/' + encodeURIComponent(rowId) + '/' + path;
}

function s3_refreshTableOf(elementId) {
  var table = s3_tableOf(document.getElementById(elementId));
  if (table) s3_getDataForTable(table.id, table.getAttribute('dataApiUrl'), false);
}

// --- buttons

// the fields applied with the command: those inside the element with id root (the button's applyValuesRoot), else all
function s3_applyValues(root, onDone) {
  var fields = (root ? document.getElementById(root) : document).querySelectorAll("[applyWithCommand='true']");
  var next = function (i) {
    if (i >= fields.length) { onDone(); return; }
    var f = fields[i];
    var value = f.type == 'checkbox' ? (f.checked ? 'true' : 'false') : f.value;
    s3_request('POST', '/API/' + f.getAttribute('valueApiUrl'), value, function () { next(i + 1); });
  };
  next(0);
}

function s3_buttonClicked(id, url, refresh, refreshPage, confirmation, refreshPageAfter) {
  if (confirmation && !confirm(confirmation)) return;
  var button = document.getElementById(id);
  var status = document.getElementById(id + '_status');
  status.innerHTML = '...';
  s3_applyValues(button.getAttribute('applyValuesRoot'), function () {
    s3_request('POST', url, '', function () {
      status.innerHTML = '';
      if (refreshPage || refresh == 'true') s3_refreshPage();
      else if (refreshPageAfter) setTimeout(s3_refreshPage, parseInt(refreshPageAfter) * 1000);
    }, id + '_status');
  });
}

function s3_buttonClickedInTable(id, command, refreshTable, rowId, confirmation, refreshPage, refreshPageAfter) {
  if (confirmation && !confirm(confirmation)) return;
  var status = document.getElementById(id + '_status');
  if (status) status.innerHTML = '...';
  s3_request('POST', s3_rowUrl(id, rowId, command), '', function () {
    if (status) status.innerHTML = '';
    if (refreshPage == 'true') s3_refreshPage();
    else if (refreshTable == 'true') s3_refreshTableOf(id);
    else if (refreshPageAfter) setTimeout(s3_refreshPage, parseInt(refreshPageAfter) * 1000);
  }, id + '_status');
}

// --- downloads and uploads

function s3_executeWebApiGet_download(url, fileName) {
  window.location = url + '?download=' + encodeURIComponent(fileName);
}

function s3_executeWebApiGet_download_inTable(id, rowId, source, fileName) {
  window.location = s3_rowUrl(id, rowId, source) + '?download=' + encodeURIComponent(fileName);
}

function s3_uploadFiles(url, inputId, onDone) {
  var files = document.getElementById(inputId).files;
  var next = function (i) {
    if (i >= files.length) { onDone(); return; }
    s3_request('POST', url + '?fileName=' + encodeURIComponent(files[i].name), files[i], function () { next(i + 1); });
  };
  next(0);
}

function s3_initializeFileUploader(url, formId, inputId, buttonId, refreshPage) {
  document.getElementById(formId).onsubmit = function () {
    document.getElementById(buttonId).disabled = true;
    s3_uploadFiles(url, inputId, function () {
      document.getElementById(buttonId).disabled = false;
      if (refreshPage) s3_refreshPage(); else alert('uploaded');
    });
    return false;
  };
}

function s3_initializeFileUploader_inTable(path, formId, inputId, buttonId, rowId) {
  document.getElementById(formId).onsubmit = function () {
    document.getElementById(buttonId).disabled = true;
    s3_uploadFiles(s3_rowUrl(formId, rowId, path), inputId, function () {
      document.getElementById(buttonId).disabled = false;
      s3_refreshTableOf(formId);
    });
    return false;
  };
}

// --- edit fields

function s3_editText_save(url, value, saveId, unused, refreshPage) {
  s3_request('POST', url, value, function () { s3_afterSave(saveId, refreshPage); }, saveId);
}

function s3_editText_inTable_save(value, saveId, property, rowId, refreshTable) {
  s3_request('POST', s3_rowUrl(saveId, rowId, property), value, function () {
    if (refreshTable) s3_refreshTableOf(saveId); else s3_afterSave(saveId, false);
  }, saveId);
}

function s3_checkBox_save(url, checked, saveId, unused, refreshPage) {
  s3_editText_save(url, checked ? 'true' : 'false', saveId, unused, refreshPage);
}

function s3_checkBox_inTable_save(checked, saveId, property, rowId, refreshTable, refreshPage) {
  s3_request('POST', s3_rowUrl(saveId, rowId, property), checked ? 'true' : 'false', function () {
    if (refreshPage) s3_refreshPage();
    else if (refreshTable) s3_refreshTableOf(saveId);
    else s3_afterSave(saveId, false);
  }, saveId);
}

function s3_checkbox_confirm_onchange(checkboxId, confirmation) {
  if (confirm(confirmation)) return true;
  var e = document.getElementById(checkboxId);
  e.checked = !e.checked;
  return false;
}

// ids separated by ';' are shown while the check box is checked (checkedVisibleIds) or unchecked
function s3_checkBox_applyCheckedUncheckedVisibility(checkboxId, checkedVisibleIds, uncheckedVisibleIds) {
  var checked = document.getElementById(checkboxId).checked;
  var apply = function (ids, visible) {
    if (!ids) return;
    var list = ids.split(';');
    for (var i = 0; i < list.length; i++) {
      var e = document.getElementById(list[i]);
      if (e) e.style.display = visible ? '' : 'none';
    }
  };
  apply(checkedVisibleIds, checked);
  apply(uncheckedVisibleIds, !checked);
}

function s3_dropdown_confirm_onchange(confirmation) {
  return confirm(confirmation);
}

function s3_dropDown_save(url, value, saveId, unused, refreshPage) {
  s3_editText_save(url, value, saveId, unused, refreshPage);
}

function s3_dropDown_inTable_save(value, saveId, property, rowId, refreshTable) {
  s3_editText_inTable_save(value, saveId, property, rowId, refreshTable);
}

// --- text and tables

function s3_setupRefreshOnTimerForText(id, url, refreshOnTimerS) {
  if (!refreshOnTimerS) return;
  setInterval(function () {
    s3_request('GET', url, null, function (text) { document.getElementById(id).textContent = text; });
  }, parseFloat(refreshOnTimerS) * 1000);
}

function s3_getDataForTable(id, url, firstLoad) {
  var table = document.getElementById(id);
  var sep = url.indexOf('?') == -1 ? '?' : '&';
  s3_request('GET', url + sep + 'table=true&displayRecordsCount=' + (table.getAttribute('displayRecordsCount') || 'false'), null, function (html) {
    table.innerHTML = html;
    // scripts of the rows (uploaders) run as they would in a loaded page
    var scripts = table.getElementsByTagName('script');
    for (var i = 0; i < scripts.length; i++) eval(scripts[i].text);
    s3_setTableRowStyles(table);
  });
}

function s3_setupRefreshOnTimerForTable(id, url, refreshOnTimerS) {
  if (!refreshOnTimerS) return;
  setInterval(function () { s3_getDataForTable(id, url, false); }, parseFloat(refreshOnTimerS) * 1000);
}

function s3_setTableRowStyles(table) {
  var rows = table.getElementsByTagName('tr');
  for (var i = 0; i < rows.length; i++)
    if (!rows[i].style.backgroundColor && rows[i].getElementsByTagName('th').length == 0)
      rows[i].style.backgroundColor = i % 2 == 0 ? '#F4F4F4' : '#FFFFFF';
}

function s3_ExpandCollapseInnerDiv(element) {
  var divs = element.getElementsByTagName('div');
  if (divs.length > 0) divs[0].style.display = divs[0].style.display == 'none' ? '' : 'none';
}

function s3_ToggleVisibility(id) {
  var e = document.getElementById(id);
  e.style.display = e.style.display == 'none' ? '' : 'none';
}
